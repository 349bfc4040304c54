using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.Geodetics;
using Melmevo.LapTiming;
using Melmevo.Utilities;
using System.Collections.Concurrent;
using System.Windows;

namespace CircuitToolsV3.Implementations.Classes;

internal partial class VboAnalyser : ObservableRecipient, IVboAnalyser, IInitializeService, IRecipient<FileOpenRequestMessage>
{
}
