// Stand-in for the maker's image metadata model (Rendario.Common.Metadata), which is not to be had:
// only the values the fiducial finder reads, settable by whoever builds the metadata.
using System.Windows;
using Rendario.Common.Metadata.Interfaces;
using Rendario.Common.Metadata.QuantifiedInterfaces;
using Rendario.Common.Metadata.StageSettings;

namespace Rendario.Common.Metadata
{
    /// <summary>The metadata an image was acquired with.</summary>
    public class ImageMetadata
    {
        public BinaryResultInfo BinaryResult { get; set; } = new BinaryResultInfo();
        public StageSettingsInfo StageSettings { get; set; } = new StageSettingsInfo();
        public IAcquisition Acquisition { get; set; }
        public IInstrument Instrument { get; set; }
    }
}

namespace Rendario.Common.Metadata.QuantifiedInterfaces
{
    /// <summary>What the detector delivered.</summary>
    public class BinaryResultInfo
    {
        /// <summary>Size of one pixel in metres, along X and Y.</summary>
        public Point? PixelSize { get; set; }
    }
}

namespace Rendario.Common.Metadata.StageSettings
{
    public class StageSettingsInfo
    {
        public StagePosition StagePosition { get; set; } = new StagePosition();
    }

    public class StagePosition
    {
        public StageTilt? Tilt { get; set; }
    }

    /// <summary>Stage tilt angles.</summary>
    public struct StageTilt
    {
        public StageTilt(double alpha) { Alpha = alpha; }

        public double Alpha { get; }
    }
}

namespace Rendario.Common.Metadata.Interfaces
{
    public interface IAcquisition
    {
        Acquisition.BeamType? BeamType { get; }
    }

    public interface IInstrument
    {
        string InstrumentClass { get; }
    }
}

namespace Rendario.Common.Metadata.Acquisition
{
    public enum BeamType { Electron, Ion }

    public class AcquisitionInfo : IAcquisition
    {
        public BeamType? BeamType { get; set; }
    }
}

namespace Rendario.Common.Metadata.Instrument
{
    public class InstrumentInfo : IInstrument
    {
        public string InstrumentClass { get; set; }
    }
}
