/*
 * Converts between Gauss-Krüger plane coordinates and latitude and longitude, using constants
 * fixed when the type loads. GetXYFromBL turns latitude into the tangent of the conformal
 * latitude, forms xi' and eta' from it and the longitude difference, adds the alpha series and
 * scales by A. GetBLFromXY divides by A, strips the beta series, recovers the conformal latitude
 * chi and lifts it to geodetic latitude with the delta series. Both read the settable L0 and use a
 * fixed 500 000 m false easting with no false northing.
 */
using System;

namespace CoordConvert
{
    // Gauss-Krüger plane coordinates on CGCS2000 (x northing; y easting, 500 000 m false easting; scale 1 on the central
    // meridian L0) to and from latitude B and longitude L in decimal degrees, by Krüger's series in n to the fourth order.
    public class GSCoordConvertionClass_2000 : IProjectionConversion2
    {
        const double a = 6378137, f = 1 / 298.257222101;
        static readonly double n = f / (2 - f), e = Math.Sqrt(f * (2 - f));
        static readonly double n2 = n * n, n3 = n2 * n, n4 = n3 * n;
        /// <summary>
        /// Meridian arc per radian of rectifying latitude (A·π/2 is the quarter meridian), so x / A
        /// is xi.
        /// </summary>
        static readonly double A = a / (1 + n) * (1 + n2 / 4 + n4 / 64);
        static readonly double[] alpha = { n / 2 - 2 * n2 / 3 + 5 * n3 / 16 + 41 * n4 / 180, 13 * n2 / 48 - 3 * n3 / 5 + 557 * n4 / 1440, 61 * n3 / 240 - 103 * n4 / 140, 49561 * n4 / 161280 };
        static readonly double[] beta = { n / 2 - 2 * n2 / 3 + 37 * n3 / 96 - n4 / 360, n2 / 48 + n3 / 15 - 437 * n4 / 1440, 17 * n3 / 480 - 37 * n4 / 840, 4397 * n4 / 161280 };
        static readonly double[] delta = { 2 * n - 2 * n2 / 3 - 2 * n3 + 116 * n4 / 45, 7 * n2 / 3 - 8 * n3 / 5 - 227 * n4 / 45, 56 * n3 / 15 - 136 * n4 / 35, 4279 * n4 / 630 };

        public decimal L0 { get; set; }

        // { B, L }
        public double[] GetBL(decimal x, decimal y)
        {
            decimal B = 0, L = 0;
            GetBLFromXY(x, y, ref B, ref L);
            return new double[] { (double)B, (double)L };
        }

        public void GetBLFromXY(decimal x, decimal y, ref decimal B, ref decimal L)
        {
            // Removing the false easting first makes y = 500000 give eta = 0, a point on L0.
            double xi = (double)x / A, eta = ((double)y - 500000) / A, xi1 = xi, eta1 = eta;
            for (int j = 1; j <= 4; j++)
            {
                xi1 -= beta[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
                eta1 -= beta[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
            }
            double chi = Math.Asin(Math.Sin(xi1) / Math.Cosh(eta1)), phi = chi;
            for (int j = 1; j <= 4; j++)
                phi += delta[j - 1] * Math.Sin(2 * j * chi);
            B = (decimal)(phi * 180 / Math.PI);
            // With eta1 = 0, Sinh gives 0 and Cos(xi1) is positive short of the pole, so L comes
            // out as L0 exactly.
            L = L0 + (decimal)(Math.Atan2(Math.Sinh(eta1), Math.Cos(xi1)) * 180 / Math.PI);
        }

        public void GetXYFromBL(decimal B, decimal L, ref decimal x, ref decimal y)
        {
            double phi = (double)B * Math.PI / 180, lambda = (double)(L - L0) * Math.PI / 180;
            double t = Math.Sinh(Math.Atanh(Math.Sin(phi)) - e * Math.Atanh(e * Math.Sin(phi)));
            double xi1 = Math.Atan2(t, Math.Cos(lambda)), eta1 = Math.Atanh(Math.Sin(lambda) / Math.Sqrt(1 + t * t)), xi = xi1, eta = eta1;
            for (int j = 1; j <= 4; j++)
            {
                xi += alpha[j - 1] * Math.Sin(2 * j * xi1) * Math.Cosh(2 * j * eta1);
                eta += alpha[j - 1] * Math.Cos(2 * j * xi1) * Math.Sinh(2 * j * eta1);
            }
            // Worked case: B = 0 with L = L0 gives phi = lambda = 0, t = 0 and xi1 = eta1 = 0, so
            // every series term is 0, giving x = 0 and y = 500000.
            x = (decimal)(A * xi);
            y = (decimal)(A * eta + 500000);
        }
    }
}
