using Melmevo.DataSource;
using VBoxHdLite.CoreDomain.Model.CAN;
using VBoxHdLite.DataAccess;
using VBoxHdLite.DataAccess.LapTiming;
using VBoxHdLite.EepromModelConverter;
using VBoxHdLite.EepromModelConverter.Metadata;
using VBoxHdLite.Model;
using VBoxHdLite.Model.CAN;

namespace VBoxHdLite.Tests
{
    public class DomainConverterTests
    {
        private readonly CanDomainModel _domain = new CanDomainModel();
        private readonly CanDomainToViewModelMapper _mapper;
        private readonly DomainConverter _converter = new DomainConverter();

        public DomainConverterTests()
        {
            _mapper = new CanDomainToViewModelMapper(_domain);
        }

        private SettingsModel RoundTrip(SettingsModel settings)
        {
            var (structure, metadata) = _converter.CreateEeproms(settings);
            return _converter.CreateDomain(structure, metadata, _mapper);
        }

        [Fact]
        public void EmptySlotsArePlaceholdersAndAreSkippedOnLoad()
        {
            _domain.Signals.Add(Make.Plain("Only", 0x42));

            var (structure, metadata) = _converter.CreateEeproms(Make.Settings(_mapper));

            var slots = structure.CanStructure.Signals.Chunk(56).ToList();
            Assert.Equal(8, slots.Count);
            Assert.All(slots.Skip(1), slot => Assert.Equal(new byte[] { 0xFF }.Concat(new byte[55]), slot));
            Assert.Equal(new[] { "Only" }, metadata.GetStandAloneSignalMetadatas().Select(m => m.Name));
            var loaded = _converter.CreateDomain(structure, metadata, _mapper).CanSettings.ChannelSettings;
            Assert.Equal(new[] { "Only" }, loaded.Channels.Where(s => s != null).Select(s => s.Name));
            Assert.All(loaded.Multiplexors, Assert.Null);
        }

        [Fact]
        public void EncryptedAndPlainSignalsKeepTheirKind()
        {
            _domain.Signals.Add(Make.Encrypted("Speed"));
            _domain.Signals.Add(Make.Plain("Extended", 0x1ABC_DE01, isIdExtended: true));

            var (structure, _) = _converter.CreateEeproms(Make.Settings(_mapper));
            var channels = RoundTrip(Make.Settings(_mapper)).CanSettings.ChannelSettings.Channels;

            Assert.NotEqual(0xFF, structure.CanStructure.Signals[0]);
            Assert.Equal(0xFF, structure.CanStructure.Signals[56]);
            var speed = Assert.IsAssignableFrom<IEncryptedCanSignal>(channels[0]);
            Assert.Equal(Make.Encrypted("Speed").Data, speed.Data);
            var extended = Assert.IsAssignableFrom<IUnencryptedCanSignal>(channels[1]);
            Assert.Equal((0x1ABC_DE01, true, 0.5f), (extended.ID, extended.IsIdExtended, extended.Factor));
            Assert.Equal(UnencryptedSignalFlags.Valid | UnencryptedSignalFlags.Signed, extended.Flags);
        }

        [Fact]
        public void GatesMapToTheirGateTypes()
        {
            var settings = Make.Settings(_mapper, Make.Gate(SplitType.StartFinishStartOnly, 3122.5), Make.Gate(SplitType.Finish, 3123.5),
                Make.Gate(SplitType.Split1, 3124.5));

            var lapData = _converter.CreateEeproms(settings).Structure.SystemSettings.LapData;
            var loaded = RoundTrip(settings).LapTimingSettings;

            Assert.Equal((EepromGateType.StartOnly, EepromGateType.Finish), (lapData.StartFinish.Type, lapData.Finish.Type));
            Assert.Equal(EepromGateFlags.UseWidthDistances | EepromGateFlags.IsRotated, lapData.StartFinish.Flags);
            Assert.Equal((12500, 1, 2), (lapData.StartFinish.GateWidth_mm, (int)lapData.StartFinish.IgnorePassesCount, (int)lapData.Finish.IgnorePassesCount));
            Assert.Equal(EepromGateType.Split1, lapData.Splits[0].Type);
            Assert.All(lapData.Splits.Skip(1), g => Assert.Equal((EepromGateType.None, EepromGateFlags.None), (g.Type, g.Flags)));
            Assert.Equal(new[] { SplitType.StartFinishStartOnly, SplitType.Finish, SplitType.Split1 }, loaded.Splits.Select(s => s.Type));
            Assert.True(loaded.IsStartFinishStartOnly);
            Assert.Equal(12.5, loaded.GateWidthMetres);
        }

        [Fact]
        public void AGatesCoordinatesAreStoredToTheNearestUnit()
        {
            var gate = _converter.CreateEeproms(Make.Settings(_mapper, Make.Gate(SplitType.StartFinish, -36.8))).Structure.SystemSettings.LapData.StartFinish;

            Assert.Equal((-3680000, -3681000), (gate.LatitudeMinutesx10E5, gate.PreviousLatitudeMinutesx10E5));
        }

        [Fact]
        public void WithoutGatesTheWidthFallsBackTo25Metres()
        {
            var loaded = RoundTrip(Make.Settings(_mapper)).LapTimingSettings;

            Assert.Empty(loaded.Splits);
            Assert.Equal(25, loaded.GateWidthMetres);
        }

        [Theory]
        [InlineData(OrientationValuesEnum.Standard, OrientationEnum.Standard, LoggingModeDomainEnum.Always, LoggingModeEnum.Always)]
        [InlineData(OrientationValuesEnum.Inverted, OrientationEnum.Inverted, LoggingModeDomainEnum.Manual, LoggingModeEnum.Manual)]
        [InlineData(OrientationValuesEnum.MelmevoInverted, OrientationEnum.MelmevoInverted, LoggingModeDomainEnum.AutoStartStop, LoggingModeEnum.AutoStartStop)]
        public void OrientationAndLogModeMapBothWays(OrientationValuesEnum orientation, OrientationEnum eepromOrientation, LoggingModeDomainEnum logMode, LoggingModeEnum eepromLogMode)
        {
            var settings = Make.Settings(_mapper);
            settings.OrientationSettings.SelectedOrientationOption = orientation;
            settings.LogModeSettings.SelectedLoggingMode = logMode;
            settings.LogModeSettings.ManualOverideDisabled = true;

            var system = _converter.CreateEeproms(settings).Structure.SystemSettings;
            var loaded = RoundTrip(settings);

            Assert.Equal((eepromOrientation, eepromLogMode, (byte)1), (system.Orientation, system.LogMode, system.DisableManualOverride));
            Assert.Equal((orientation, logMode, true), (loaded.OrientationSettings.SelectedOrientationOption, loaded.LogModeSettings.SelectedLoggingMode, loaded.LogModeSettings.ManualOverideDisabled));
        }
    }
}
