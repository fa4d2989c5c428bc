// A stand-in for Proteome Discoverer's SDK (Thermo.Magellan): the spectra that the nodes filter,
// written from the nodes' calls.
using System.Collections.Generic;

namespace Thermo.Magellan.MassSpec
{
    public enum MassToleranceUnit { ppm, Da, mmu }

    public class MassTolerance
    {
        public MassTolerance(double tolerance, MassToleranceUnit unit)
        {
            Tolerance = tolerance;
            Unit = unit;
        }

        public double Tolerance { get; }
        public MassToleranceUnit Unit { get; }
    }

    public class MassCentroid
    {
        public MassCentroid(double position, double intensity)
        {
            Position = position;
            Intensity = intensity;
        }

        public double Position { get; }
        public double Intensity { get; }
    }

    public class MassCentroidCollection : List<MassCentroid>
    {
        public MassCentroidCollection() { }

        public MassCentroidCollection(IEnumerable<MassCentroid> centroids) : base(centroids) { }
    }

    public class MassSpectrumHeader
    {
        public int SpectrumID { get; set; }
        public double BasePeakIntensity { get; set; }
    }

    public class MassSpectrum
    {
        public MassSpectrumHeader Header { get; } = new MassSpectrumHeader();
        public MassCentroidCollection PeakCentroids { get; } = new MassCentroidCollection();
    }

    public class MassSpectrumCollection : List<MassSpectrum> { }
}
