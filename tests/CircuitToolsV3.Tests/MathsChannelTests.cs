using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.Services;
using Melmevo.DataSource;
using Melmevo.MathsChannel;
using Melmevo.WPF.Controls;

namespace CircuitToolsV3.Tests
{
    /// <summary>
    /// A user maths channel naming a data channel: the elements the expression editor gives from the
    /// expression's variable names (as ExpressionBuilder2 does), each resolved to a channel of
    /// Data/track.vbo as MathsChannelService does for an element without one, and the expression
    /// evaluated over the file's samples with one value per element. (The service itself reads the
    /// unit settings, whose model holds WPF types, so it is not run here.)
    /// </summary>
    public class MathsChannelTests
    {
        private static List<ExpressionElement> ElementsUsed(string expression) =>
            new ExpressionEvaluator(expression, true).Variables.Select(ExpressionElement.FromInsertText).ToList();

        [Fact]
        public void AUserChannelNamingSpeedIsComputedOverTheSamples()
        {
            var data = new FileService(null, new ChannelSettingsModel(), Program003.NewFolder()).LoadVbo(Program003.TrackVbo);
            var evaluator = new ExpressionEvaluator("Speed * 2", true);

            var elements = ElementsUsed(evaluator.Expression);

            var element = Assert.Single(elements);
            Assert.Equal(VBoxChannel.Speed, VBoxChannelParser.Parse(element.ChannelName, ExtensionMethods.ExtractOriginalChannelNameFromSafe));

            var speeds = data.SamplesAsDictionary.Select(s => s.StandardChannels[VBoxChannel.Speed]).ToList();
            var computed = speeds.Select(v => (double)evaluator.Evaluate(elements.ToDictionary(e => e.InsertText, _ => v))).ToList();
            Assert.Equal(speeds.Select(v => v * 2), computed);
            Assert.Contains(speeds, v => v > 0);
        }
    }
}
