using Microsoft.VisualStudio.TestTools.UnitTesting;
using EvsaTia;

namespace RalmeNia
{
    /// <summary>
    /// The FFT segment table that EvsaTiaLib computes for a range and resolution bandwidth. It stands in the run
    /// for FftTest.computeFftSegmentTableSizeTest, which the README's command leaves out.
    /// </summary>
    [TestClass]
    public class SegmentTableTest
    {
        [TestMethod]
        public void segmentTableCoversRangeBinForBin()
        {
            EvsaTiaLib.SweepComputationParms computationParms = new EvsaTiaLib.SweepComputationParms();
            computationParms.startFrequency = 20e6;
            computationParms.stopFrequency = 100e6;
            computationParms.rbw = 1350;
            EvsaTiaLib.SweepParms parms = new EvsaTiaLib.SweepParms();
            EvsaTiaLib.FrequencySegment segmentDefaults = new EvsaTiaLib.FrequencySegment();
            segmentDefaults.duration = .040;

            EvsaTiaLib.FrequencySegment[] segments;
            EvsaTiaLib.SweepComputationResults results;
            EvsaTiaLib.SalError err = EvsaTiaLib.salInitializeFftSegmentTable(ref computationParms, ref parms, ref segmentDefaults, out segments, out results);
            Assert.AreEqual(EvsaTiaLib.SalError.SAL_ERR_NONE, err);
            Assert.AreEqual((int)parms.numSegments, segments.Length);
            Assert.IsTrue(results.actualRbw <= computationParms.rbw);

            double nextBin = 0;
            for (int i = 0; i < segments.Length; i++)
            {
                double binSize = segments[i].sampleRate / segments[i].numFftPoints;
                double firstBin = segments[i].centerFrequency + (segments[i].firstPoint - segments[i].numFftPoints / 2.0) * binSize;
                Assert.AreEqual(results.fftBinSize, binSize, 1e-9);
                Assert.AreEqual(.040, segments[i].duration);
                if (i == 0)
                {
                    Assert.IsTrue(firstBin - binSize / 2 <= computationParms.startFrequency);
                }
                else
                {
                    Assert.AreEqual(nextBin, firstBin, 1e-6);
                }
                nextBin = firstBin + segments[i].numPoints * binSize;
            }
            Assert.IsTrue(nextBin - results.fftBinSize / 2 >= computationParms.stopFrequency);
        }
    }
}
