/*
 * Checks against three reference points that GetBL turns plane coordinates into latitude and
 * longitude, and that GetXYFromBL turns those back into the same coordinates.
 */
using CoordConvert;
using Xunit;

namespace RenraNiaTools.Tests
{
    public class CoordConvertTests
    {
        [Fact]
        public void GetBLGivesTheReferenceLatitudeAndLongitudeAndGetXYFromBLGoesBack()
        {
            // Each row holds x, y, central meridian L0, expected latitude and expected longitude;
            // in the first row y is 500000 and the expected longitude equals L0.
            decimal[][] references =
            {
                new[] { 3000000m, 500000m, 111m, 27.111635508m, 111m },
                new[] { 3380000m, 620000m, 111m, 30.534213472m, 112.250403453m },
                new[] { 4000000m, 380000m, 117m, 36.122876183m, 115.667053349m },
            };
            foreach (decimal[] r in references)
            {
                GSCoordConvertionClass_2000 cc = new GSCoordConvertionClass_2000 { L0 = r[2] };
                double[] bl = cc.GetBL(r[0], r[1]);
                Assert.Equal((double)r[3], bl[0], 1e-7);
                Assert.Equal((double)r[4], bl[1], 1e-7);
                decimal x = 0, y = 0;
                // Starts from the computed latitude and longitude, not the reference ones, so any
                // error from GetBL carries into this round trip.
                cc.GetXYFromBL((decimal)bl[0], (decimal)bl[1], ref x, ref y);
                Assert.Equal((double)r[0], (double)x, 1e-3);
                Assert.Equal((double)r[1], (double)y, 1e-3);
            }
        }
    }
}
