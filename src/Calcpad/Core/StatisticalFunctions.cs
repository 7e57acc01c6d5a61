using System;
using System.Numerics;

namespace Calcpad.Core;

internal static class StatisticalFunctions
{
    // spacing(1) of binary64: MATLAB's eps and R's .Machine$double.eps.
    private const double MachineEps = 2.220446049250313e-16;
    // The smallest normal double.
    private const double MinNormal = 2.2250738585072014e-308;
    private const int MaxIterations = 100;

    // Lower breakpoint of Acklam's rational approximation for the normal quantile.
    private const double AcklamLow = 0.02425;
    private static readonly double Sqrt2 = Math.Sqrt(2);
    private static readonly double Sqrt2Pi = Math.Sqrt(2 * Math.PI);
    // sqrt(pi)/2
    private static readonly double SqrtPiOver2 = Math.Sqrt(Math.PI) / 2;
    private static readonly double Ln2 = Math.Log(2);

    private static readonly double[] AcklamA =
    [
        -3.969683028665376E+01, 2.209460984245205E+02, -2.759285104469687E+02,
        1.383577518672690E+02, -3.066479806614716E+01, 2.506628277459239E+00
    ];
    private static readonly double[] AcklamB =
    [
        -5.447609879822406E+01, 1.615858368580409E+02, -1.556989798598866E+02,
        6.680131188771972E+01, -1.328068155288572E+01
    ];
    private static readonly double[] AcklamC =
    [
        -7.784894002430293E-03, -3.223964580411365E-01, -2.400758277161838E+00,
        -2.549732539343734E+00, 4.374664141464968E+00, 2.938163982698783E+00
    ];
    private static readonly double[] AcklamD =
    [
        7.784695709041462E-03, 3.224671290700398E-01,
        2.445134137142996E+00, 3.754408661907416E+00
    ];

    /// <summary>
    /// NaN fails both comparisons.
    /// </summary>
    private static bool IsNonNegativeInteger(double x) => x >= 0 && x == Math.Truncate(x);

    #region SORT AND CENTRIC MOMENTS

    // Returns the median of x. Returns NaN if x is empty or contains NaN.
    // Median = Quantile(x, 0.5).
    internal static double Median(ReadOnlySpan<double> x) => Quantile(x, 0.5);

    // Returns the quantile value of x. The input is not modified.
    // Returns NaN if x is empty, contains NaN or p is outside [0, 1].
    // Algorithm is identical to the type 7 sample quantile.
    // This is the most common type of quantile function and is used
    // by default in R, Excel and many other applications.
    internal static double Quantile(ReadOnlySpan<double> x, double p) =>
        QuantileInPlace(x.ToArray(), p);

    // Same computation as Quantile, but uses the caller's buffer as scratch space.
    internal static double QuantileInPlace(Span<double> x, double p)
    {
        if (x.IsEmpty || !(p >= 0 && p <= 1))
            return double.NaN;
        // NaN compares false with everything and would leave the partition order undefined.
        foreach (double xi in x)
            if (double.IsNaN(xi))
                return double.NaN;
        // Type 7 uses h = (n - 1) p. For n = 5 and p = 0.3: h = 1.2, lo = 1, g = 0.2, and the
        // result is x(1) + 0.2 (x(2) - x(1)) on the sorted values.
        double h = (x.Length - 1) * p;
        int lo = (int)h,
            hi = lo + 1;
        double g = h - lo;
        // Select the lower value and the upper end of the interpolation interval
        Select(x, lo);
        double qLo = x[lo];
        if (g == 0)
            return qLo;
        double qHi = x[hi];
        // After Select every element past lo is >= x[lo], so the next order statistic is the
        // minimum of that tail. hi is read only when g > 0, which keeps it below x.Length.
        foreach (ref readonly double xi in x[(hi + 1)..])
            if (xi < qHi)
                qHi = xi;
        return qLo + g * (qHi - qLo);
    }

    // Quickselect with a median-of-three pivot taken from the start, middle and end.
    // Ranges of fewer than 17 elements, and any range reached after the depth budget
    // runs out, are sorted directly with Span.Sort.
    private static void Select(Span<double> x, int k)
    {
        int left = 0,
            right = x.Length - 1;
        // This depth budget bounds the work when pivots split badly. For example, 1000 elements
        // allow 2*9 + 4 = 22 partition rounds before the range is sorted outright.
        int budget = (2 * BitOperations.Log2((uint)x.Length)) + 4;
        while (right > left)
        {
            if (right - left < 16 || --budget < 0)
            {
                x[left..(right + 1)].Sort();
                return;
            }
            int mid = left + ((right - left) >> 1);
            // After these swaps x[left] <= pivot <= x[right]. These two values act as sentinels,
            // so the inner scans below stop inside the range.
            if (x[mid] < x[left])
                (x[mid], x[left]) = (x[left], x[mid]);
            if (x[right] < x[left])
                (x[right], x[left]) = (x[left], x[right]);
            if (x[right] < x[mid])
                (x[right], x[mid]) = (x[mid], x[right]);
            double pivot = x[mid];
            int i = left,
                j = right;
            while (i <= j)
            {
                while (x[i] < pivot)
                    i++;
                while (pivot < x[j])
                    j--;
                if (i <= j)
                {
                    (x[i], x[j]) = (x[j], x[i]);
                    i++;
                    j--;
                }
            }
            // After partitioning, [left, j] <= pivot and [i, right] >= pivot. Anything strictly
            // between j and i equals the pivot, so a k there is already in place.
            if (k <= j)
                right = j;
            else if (k >= i)
                left = i;
            else
                return;
        }
    }

    // Returns the arithmetic mean of the vector.
    internal static double Mean(ReadOnlySpan<double> x)
    {
        double sum = 0;
        foreach (double xi in x)
            sum += xi;
        // Empty input gives 0/0 = NaN.
        return sum / x.Length;
    }

    // Returns the sample variance (division by n - 1) of the vector.
    // Uses the corrected two-pass algorithm.
    internal static double Variance(ReadOnlySpan<double> x)
    {
        int n = x.Length;
        if (n < 2)
            return double.NaN;
        double mean = Mean(x),
            M1 = 0,
            M2 = 0;
        foreach (double xi in x)
        {
            double dev = xi - mean;
            M1 += dev;
            M2 += dev * dev;
        }
        // In exact arithmetic M1 is zero, and subtracting M1^2/n removes the rounding error left
        // in the mean.
        return (M2 - M1 * M1 / n) / (n - 1);
    }

    // Returns the sample standard deviation (division by n - 1) of the vector.
    internal static double StandardDeviation(ReadOnlySpan<double> x) => Math.Sqrt(Variance(x));

    /// <summary>
    /// Callers guarantee n &gt;= 3.
    /// </summary>
    private static void CentralMoments(ReadOnlySpan<double> x, out double M3, out double M4, out double s)    {
        int n = x.Length;
        double mean = Mean(x),
            DevSum = 0,
            DevSqSum = 0,
            M3Sum = 0,
            M4Sum = 0;
        foreach (double xi in x)
        {
            double dev = xi - mean,
                devSq = dev * dev;
            DevSum += dev;
            DevSqSum += devSq;
            M3Sum += devSq * dev;
            M4Sum += devSq * devSq;
        }
        // rn is the residual mean of the deviations. M3 and M4 re-center the raw sums on it by
        // binomial expansion, with n rn = DevSum folding the last terms. M3 and M4 are sums, not
        // averages, and s divides by n - 1.
        double rn = DevSum / n,
            rn2 = rn * rn;
        s = Math.Sqrt((DevSqSum - DevSum * rn) / (n - 1));
        M3 = M3Sum - 3 * rn * DevSqSum + 2 * rn2 * DevSum;
        M4 = M4Sum - 4 * rn * M3Sum + 6 * rn2 * DevSqSum - 3 * rn2 * rn * DevSum;
    }

    // Returns the sample skewness of the vector.
    // Returns NaN if the vector length is less than 3 or it has zero variance.
    internal static double Skewness(ReadOnlySpan<double> x)
    {
        int n = x.Length;
        if (n < 3)
            return double.NaN;
        CentralMoments(x, out double M3, out _, out double s);
        // The correction factor is n/((n-1)(n-2)).
        return (n / ((n - 1.0) * (n - 2))) * (M3 / (s * s * s));
    }

    // Returns the sample excess kurtosis of the vector.
    // Returns NaN if the vector length is less than 4 or it has zero variance.
    internal static double Kurtosis(ReadOnlySpan<double> x)
    {
        int n = x.Length;
        if (n < 4)
            return double.NaN;
        CentralMoments(x, out _, out double M4, out double s);
        double s2 = s * s,
            n1 = n - 1.0,
            n2 = n - 2.0,
            n3 = n - 3.0;
        return ((n * (n + 1.0)) / (n1 * n2 * n3)) * (M4 / (s2 * s2)) - 3 * n1 * n1 / (n2 * n3);
    }

    #endregion

    #region Covariance, correlation, regression

    // Means and centered deviation sums of the two vectors
    private static void CrossDeviations(
        ReadOnlySpan<double> x,
        ReadOnlySpan<double> y,
        out double mx,
        out double my,
        out double sxx,
        out double syy,
        out double sxy
    )
    {
        int n = x.Length;
        mx = Mean(x);
        my = Mean(y);
        double sx = 0,
            sy = 0;
        sxx = syy = sxy = 0;
        for (int i = 0; i < n; i++)
        {
            double dx = x[i] - mx,
                dy = y[i] - my;
            sx += dx;
            sy += dy;
            sxx += dx * dx;
            syy += dy * dy;
            sxy += dx * dy;
        }
        // As in Variance, sx and sy would be exactly zero, and these terms remove the rounding
        // left in the means.
        sxx -= sx * sx / n;
        syy -= sy * sy / n;
        sxy -= sx * sy / n;
    }

    // Returns the sample covariance between two vectors.
    // NaN if the lengths differ or their common length is less than 2.
    internal static double Covariance(ReadOnlySpan<double> x, ReadOnlySpan<double> y)
    {
        int n = x.Length;
        if (n < 2 || y.Length != n)
            return double.NaN;
        CrossDeviations(x, y, out _, out _, out _, out _, out double sxy);
        return sxy / (n - 1);
    }

    // Returns the Pearson correlation between two vectors, clamped to [-1, 1].
    internal static double Correlation(ReadOnlySpan<double> x, ReadOnlySpan<double> y)
    {
        int n = x.Length;
        if (n < 2 || y.Length != n)
            return double.NaN;
        CrossDeviations(x, y, out _, out _, out double sxx, out double syy, out double sxy);
        // Rounding can push the ratio slightly past -1 or 1.
        return Math.Clamp(sxy / Math.Sqrt(sxx * syy), -1, 1);
    }

    // Calculates the least-square linear regression model
    // y = a + b*x
    internal static void LinearRegression(
        ReadOnlySpan<double> x,
        ReadOnlySpan<double> y,
        out double a,
        out double b
    )
    {
        int n = x.Length;
        if (n < 2 || y.Length != n)
        {
            a = double.NaN;
            b = double.NaN;
            return;
        }
        CrossDeviations(x, y, out double mx, out double my, out double sxx, out _, out double sxy);
        b = sxy / sxx;
        // This places the fitted line through (mx, my).
        a = my - b * mx;
    }

    #endregion

    #region Ranks and frequency

    // Returns the ranks of a vector, with tied values sharing their average rank. Takes
    // ownership of 'keys', which are sorted in place. NaNs get NaN ranks and are not
    // counted in the ranks of the other values.
    internal static double[] RanksInPlace(double[] keys)
    {
        int n = keys.Length;
        var order = new int[n];
        for (int i = 0; i < n; i++)
            order[i] = i;
        // order carries each key's original index through the sort.
        Array.Sort(keys, order);
        var r = new double[n];
        int start = 0;
        // Array.Sort orders NaN before every other value, so the NaNs form a prefix.
        while (start < n && double.IsNaN(keys[start]))
        {
            r[order[start]] = double.NaN;
            start++;
        }
        int nonNaN = start;
        while (start < n)
        {
            int stop = start + 1;
            while (stop < n && keys[stop] == keys[start])
                stop++;
            // Positions start..stop-1 hold 1-based ranks start+1..stop, and their average is
            // shifted down by the NaN count. For sorted [NaN, 2, 5, 5, 7], the two 5s (start 2,
            // stop 4) get 0.5*7 - 1 = 2.5.
            double rank = 0.5 * (start + 1 + stop) - nonNaN;
            for (int i = start; i < stop; i++)
                r[order[i]] = rank;
            start = stop;
        }
        return r;
    }

    // Returns the histogram counts of the vector x over the bin edges. The count f_i is the
    // number of elements in x greater than edge_(i-1) and not greater than edge_i; the last
    // count holds the elements above the last edge. NaNs in x are skipped. Sorts the bins vector.
    internal static double[] FrequencyInPlace(ReadOnlySpan<double> x, double[] bins)
    {
        // edge aliases bins, so the caller's array is the one sorted.
        var edge = bins;
        Array.Sort(edge);
        int n = bins.Length;
        var f = new double[n + 1];
        if (n > 0 && double.IsNaN(edge[0]))
        {
            // A NaN edge is sorted first and makes all counts undefined
            Array.Fill(f, double.NaN);
            return f;
        }
        
        foreach (double xi in x)
        {
            if (double.IsNaN(xi))
                continue;
            int lo = 0,
                hi = n;
            // This is a lower-bound search: lo ends at the first edge >= xi, so a value equal to
            // an edge falls in that edge's bin. With edges [1, 3], 0.5 goes to f[0], 3 to f[1] and
            // 4 to f[2]. Of duplicate edges only the first collects counts, and with no edges the
            // single count holds every non-NaN value.
            while (lo < hi)
            {
                // The unsigned shift keeps the midpoint right even if lo + hi passes int.MaxValue.
                int mid = (lo + hi) >>> 1;
                if (edge[mid] < xi)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            f[lo]++;
        }
        return f;
    }

    #endregion

    #region Combinatorial

    // Binomial coefficient: number of combinations. 0 for k > n.
    internal static double Combin(double n, double k)
    {
        if (!IsNonNegativeInteger(n) || !IsNonNegativeInteger(k))
            return double.NaN;
        if (k > n)
            return 0;
        // C(n, k) = C(n, n - k), and the smaller k takes fewer steps.
        k = Math.Min(k, n - k);
        double m = n - k,
            c = 1;
        for (double i = 1; i <= k; i++)
        {
            // After step i, c = C(m + i, i), an integer, so multiplying before dividing stays
            // exact while in range. For Combin(5, 2): m = 3, c becomes 4, then 4*5/2 = 10.
            double t = c * (m + i);
            // Multiply first while the product is finite, otherwise divide first.
            c = double.IsFinite(t) ? t / i : (c / i) * (m + i);
            // Once c is infinite, further steps keep it infinite.
            if (double.IsPositiveInfinity(c))
                break;
        }
        return c;
    }

    // Number of permutations. The product of the first k
    // integers counted down from n, overflowing to Inf.
    internal static double Permut(double n, double k)
    {
        if (!IsNonNegativeInteger(n) || !IsNonNegativeInteger(k))
            return double.NaN;
        if (k > n)
            return 0;
        double p = 1;
        // Permut(5, 2) = 5 * 4 = 20, and k = 0 gives 1.
        for (double i = 0; i < k; i++)
        {
            p *= n - i;
            if (double.IsPositiveInfinity(p))
                break;
        }
        return p;
    }

    #endregion

    #region Error functions

    // Acklam's rational approximation of the normal quantile in the central region, q = p - 0.5.
    private static double AcklamCentral(double q)
    {
        double[] a = AcklamA,
            b = AcklamB;
        double r = q * q;
        double num = (((((a[0] * r + a[1]) * r + a[2]) * r + a[3]) * r + a[4]) * r + a[5]) * q;
        return num / (((((b[0] * r + b[1]) * r + b[2]) * r + b[3]) * r + b[4]) * r + 1);
    }

    // Acklam's lower tail approximation, taking log(p) so that tiny probabilities stay finite.
    private static double AcklamTail(double lnP)
    {
        double[] c = AcklamC,
            d = AcklamD;
        double r = Math.Sqrt(-2 * lnP),
            num = ((((c[0] * r + c[1]) * r + c[2]) * r + c[3]) * r + c[4]) * r + c[5];
        return num / ((((d[0] * r + d[1]) * r + d[2]) * r + d[3]) * r + 1);
    }

    // One Halley step for erf(x) = target given the residual f, with u = f / erf'(x).
    private static double ErfHalleyStep(double x, double f)
    {
        // erf'(x) = 2/sqrt(pi) e^(-x^2), so u = f sqrt(pi)/2 e^(x^2). Forming e^(x^2) as e * e
        // overflows later than Exp(x * x). The Halley term follows from erf''/erf' = -2x.
        double e = Math.Exp(0.5 * x * x);
        double u = f * e * SqrtPiOver2 * e;
        // If u overflows, the guess is returned unchanged.
        if (!double.IsFinite(u))
            return x;
        return x - u / (1 + x * u);
    }
    
    private static double ErfInvCentral(double y)
    {
        // erf(x) = y means Phi(x sqrt2) = 0.5 + y/2, so the central form takes q = y/2.
        double x = AcklamCentral(0.5 * y) / Sqrt2;
        return ErfHalleyStep(x, RealSpecialFunctions.Erf(x) - y);
    }

    // Inverse of the complementary error function for 'z' in (0, 1].
    private static double ErfcInvSmall(double z)
    {
        // For z in [0.5, 1], 1 - z is exact, and erfc(x) = z is the same as erf(x) = 1 - z.
        if (z >= 0.5)
            return ErfInvCentral(1 - z);
        // erfc(x) = z means Phi(-x sqrt2) = z/2, and this value is that tail probability.
        double halfZ = 0.5 * z;
        double x, lZ;
        if (halfZ >= AcklamLow)
        {
            // AcklamCentral(0.5 - z/2) equals -Phi^-1(z/2), which gives the positive root
            // directly.
            double x0 = AcklamCentral(0.5 - halfZ) / Sqrt2;
            return ErfHalleyStep(x0, z - RealSpecialFunctions.Erfc(x0));
        }
        else
        {
            // ln(z/2) = ln z - ln 2 is taken from the logarithm, so a subnormal z still gives a
            // finite guess.
            lZ = Math.Log(z);
            x = -AcklamTail(lZ - Ln2) / Sqrt2;
        }
        if (z >= MinNormal)
            return ErfHalleyStep(x, z - RealSpecialFunctions.Erfc(x));
        // Below the normal range, Newton steps on log(erfc(x)) = log(z).
        for (int i = 0; i < 2; i++)
        {
            double fl = RealSpecialFunctions.LogErfc(x);
            // d/dx ln erfc(x) = -2/sqrt(pi) e^(-x^2) / erfc(x), written through the logarithm so
            // the ratio stays finite.
            double gl = -Math.Exp(-x * x - fl) / SqrtPiOver2;
            x -= (fl - lZ) / gl;
        }
        return x;
    }

    // Inverse of the error function
    internal static double ErfInv(double y)
    {
        double a = Math.Abs(y);
        if (!(a <= 1))
            return double.NaN;
        if (a <= 0.5)
            return y != 0 ? ErfInvCentral(y) : y;
        // For a in [0.5, 1], 1 - a is exact.
        double r = a == 1 ? double.PositiveInfinity : ErfcInvSmall(1 - a);
        return y < 0 ? -r : r;
    }

    // Inverse of the complementary error function
    internal static double ErfcInv(double z)
    {
        if (!(z >= 0 && z <= 2))
            return double.NaN;
        if (z == 0)
            return double.PositiveInfinity;
        if (z == 2)
            return double.NegativeInfinity;
        // erfc(-x) = 2 - erfc(x) maps z > 1 onto the small branch.
        return z <= 1 ? ErfcInvSmall(z) : -ErfcInvSmall(2 - z);
    }

    // Upper tail of the standard normal distribution. Above x = sqrt2/2, x^2 is split
    // exactly into h + t so that exp(-x^2/2) keeps full precision; above x = 40 it underflows.
    private static double NormalUpper(double x)
    {
        if (x < 0.5 * Sqrt2)
            return 0.5 * RealSpecialFunctions.Erfc(x / Sqrt2);
        // Q(40) is about e^-800, below the smallest subnormal double.
        if (x > 40)
            return 0;
        // h + t equals x^2 exactly, with t the rounding error that the FMA recovers.
        double h = x * x,
            t = Math.FusedMultiplyAdd(x, x, -h);
        return 0.5 * RealSpecialFunctions.ErfcChebyshev(x / Sqrt2, 0.5 * h, 0.5 * t);
    }

    // Probability density function of the standard normal distribution
    internal static double NormalPdf(double x)
    {
        if (Math.Abs(x) > 40)
            return double.IsNaN(x) ? x : 0;
        double h = x * x,
            t = Math.FusedMultiplyAdd(x, x, -h);
        // exp(-(h + t)/2) ~ exp(-h/2)(1 - t/2), since t is far below h.
        return Math.Exp(-0.5 * h) * (1.0 - 0.5 * t) / Sqrt2Pi;
    }

    // Cumulative distribution function of the standard normal distribution
    internal static double NormalCdf(double x)
    {
        if (double.IsNaN(x))
            return x;
        // The lower tail uses Q(-x) directly rather than 1 - Q, which keeps relative precision for
        // small probabilities.
        return x < 0 ? NormalUpper(-x) : 1 - NormalUpper(x);
    }

    // Inverse cumulative distribution function of the standard normal distribution
    internal static double NormalInv(double p)
    {
        if (!(p >= 0 && p <= 1))
            return double.NaN;
        if (p == 0)
            return double.NegativeInfinity;
        if (p == 1)
            return double.PositiveInfinity;
        if (p == 0.5)
            return 0;
        // Phi^-1(p) = -sqrt2 erfcinv(2p), and each branch hands ErfcInvSmall an argument in (0,
        // 1).
        return p < 0.5 ? -Sqrt2 * ErfcInvSmall(2 * p) : Sqrt2 * ErfcInvSmall(2 - 2 * p);
    }

    // General normal probability density function
    internal static double NormalPdf(double x, double mu, double sigma) =>
        sigma > 0 ? NormalPdf((x - mu) / sigma) / sigma : double.NaN;

    // General normal cumulative distribution function
    internal static double NormalCdf(double x, double mu, double sigma) =>
        sigma > 0 ? NormalCdf((x - mu) / sigma) : double.NaN;

    // General normal inverse distribution function
    internal static double NormalInv(double p, double mu, double sigma) =>
        sigma > 0 ? mu + sigma * NormalInv(p) : double.NaN;

    // Probability density function of the lognormal distribution
    internal static double LognormalPdf(double x, double mu, double sigma)
    {
        if (!(sigma > 0) || double.IsNaN(x))
            return double.NaN;
        if (x <= 0)
            return 0;
        return NormalPdf((Math.Log(x) - mu) / sigma) / (x * sigma);
    }

    // Cumulative distribution function of the lognormal distribution
    internal static double LognormalCdf(double x, double mu, double sigma)
    {
        if (!(sigma > 0) || double.IsNaN(x))
            return double.NaN;
        return x <= 0 ? 0.0 : NormalCdf((Math.Log(x) - mu) / sigma);
    }

    // Inverse cumulative distribution function of the lognormal distribution
    internal static double LognormalInv(double p, double mu, double sigma) =>
        sigma > 0 ? Math.Exp(mu + sigma * NormalInv(p)) : double.NaN;

    #endregion
    
    #region Gumbel

    // Probability density function of the Gumbel distribution
    internal static double GumbelPdf(double x, double mu, double beta)
    {
        if (!(beta > 0))
            return double.NaN;
        double z = (x - mu) / beta, ez = Math.Exp(-z);
        // At x = -Inf, -z - ez would be Inf - Inf = NaN.
        return double.IsPositiveInfinity(ez) ? 0 : Math.Exp(-z - ez) / beta;
    }

    // Cumulative distribution function of the Gumbel distribution
    internal static double GumbelCdf(double x, double mu, double beta) =>
        beta > 0 ? Math.Exp(-Math.Exp(-(x - mu) / beta)) : double.NaN;

    // Inverse cumulative distribution function of the Gumbel distribution
    internal static double GumbelInv(double p, double mu, double beta)
    {
        if (!(beta > 0 && p >= 0 && p <= 1))
            return double.NaN;
        // x = mu - beta ln(-ln p), and p = 0 gives -Inf.
        return mu - beta * Math.Log(-Math.Log(p));
    }

    #endregion

    #region Weibull

    // Probability density function of the Weibull distribution
    internal static double WeibullPdf(double x, double lambda, double k)
    {
        if (!(lambda > 0 && k > 0) || double.IsNaN(x))
            return double.NaN;
        if (x < 0)
            return 0;
        double r = x / lambda,
            r1 = Math.Pow(r, k);
        // Exp(-r1) is 0 here, but r1 / r could be Inf and the product NaN.
        if (double.IsPositiveInfinity(r1))
            return 0;
        // r1 / r is r^(k-1) without a second Pow. When r1 is 0 that ratio would be 0/0, so r^(k-1)
        // is used instead. At x = 0 this gives Inf for k < 1, 1 for k = 1 and 0 for k > 1, times
        // k/lambda.
        return r1 != 0 ? (k / lambda) * (r1 / r) * Math.Exp(-r1) : (k / lambda) * Math.Pow(r, k - 1);
    }

    // Cumulative distribution function of the Weibull distribution
    internal static double WeibullCdf(double x, double lambda, double k)
    {
        if (!(lambda > 0 && k > 0) || double.IsNaN(x))
            return double.NaN;
        return x <= 0 ? 0.0 : -RealSpecialFunctions.ExpM1(-Math.Pow(x / lambda, k)); // Precise also for small probabilities
    }

    // Inverse cumulative distribution function of the Weibull distribution
    internal static double WeibullInv(double p, double lambda, double k)
    {
        if (!(lambda > 0 && k > 0 && p >= 0 && p <= 1))
            return double.NaN;
        // x = lambda (-ln(1 - p))^(1/k).
        return lambda * Math.Pow(-(-p).Ln1pKahan(), 1 / k);
    }

    #endregion
    
    #region Incomplete gamma
    
    // Returns x^s e^-x / Gamma(s), the common prefactor of the incomplete gamma functions.
    private static double GammaPrefix(double s, double x)
    {
        if (s < 1)
        {
            // The direct product is accurate while every factor is normal. Otherwise the log form
            // avoids overflow and underflow of x^s and e^-x.
            double primary = Math.Pow(x, s) * Math.Exp(-x) / GammaPrefixConstant(s);
            return double.IsNormal(primary)
        ? primary
        : Math.Exp(s * Math.Log(x) - x - RealSpecialFunctions.GammaLn(s));
        }
        // Lanczos form: (x/lg)^s e^(lg - x) times the cached constant, with lg = s + g - 0.5
        double g = Lanczos.G,
            lg = s + g - 0.5,
            t = (x - lg) / lg;
        double p0 = GammaPrefixConstant(s);
        if (Math.Abs(t) < 0.5)
            return Math.Exp(s * RealSpecialFunctions.Log1pmx(t) - (g - 0.5) * t) * p0;
        // 'm = lg - x' is rounded; 'd' is its rounding error, applied as e^d ~ 1 + d.
        double m = lg - x,
            m1 = m - lg,
            d = lg - (m - m1) - (x + m1),
            k = Math.Pow(x / lg, s),
            e = Math.Exp(m),
            u = k * e,
            numerator = (double.IsNormal(k) && double.IsNormal(e) && double.IsNormal(u))
                ? u
                : Math.Exp(s * Math.Log(x / lg) + m);
        return numerator * (1 + d) * p0;
    }

    // lg^s e^-lg / Gamma(s) for s >= 1 with lg = g + s - 0.5, i.e. sqrt(lg)/(sqrt(2 pi) A_g(s)),
    // and Gamma(s) for s < 1. The last value is cached per thread.
    [System.ThreadStatic]
    private static LastValue t_gammaPrefixConstant;

    private static double GammaPrefixConstant(double s)
    {
        // The cache is per thread, so no lock is needed, and repeated calls with one s, as in
        // GammaInv's loop, reuse the value.
        if (t_gammaPrefixConstant.TryGet(s, out double value))
            return value;
        value = s < 1
            ? RealSpecialFunctions.Gamma(s)
            : Math.Sqrt(s + Lanczos.G - 0.5) / (Sqrt2Pi * RealSpecialFunctions.LanczosSum(s));
        t_gammaPrefixConstant.Set(s, value);
        return value;
    }

    // Regularized lower incomplete gamma function P(s, x)
    internal static double GammaP(double s, double x) => GammaPQ(s, x, false);

    // Regularized upper incomplete gamma function Q(s, x)
    internal static double GammaQ(double s, double x) => GammaPQ(s, x, true);

    private static double GammaPQ(double s, double x, bool upper)
    {
        if (!(s > 0 && x >= 0))
            return double.NaN;
        if (x == 0 || double.IsPositiveInfinity(s))
            return upper ? 1.0 : 0.0;
        if (double.IsPositiveInfinity(x))
            return upper ? 0.0 : 1.0;
        // The continued fraction is used above s + 1, or from x >= 1 when s < 1, and the series
        // below. The tail not computed comes by complement.
        if (x >= s + 1 || (s < 1 && x >= 1))
        {
        double frac = GammaPrefix(s, x) * RealSpecialFunctions.GammaIncFractionCF(s, x);
            return upper ? frac : 1 - frac;
        }
        if (upper && s < 0.5)
            return RealSpecialFunctions.GammaIncUpperSmall(s, x) / GammaPrefixConstant(s);
        double series = GammaPrefix(s, x) * RealSpecialFunctions.GammaIncSeriesSum(s, x);
        return upper ? 1 - series : series;
    }

    // Inverse of the regularized lower incomplete gamma function
    internal static double GammaPInv(double s, double p) => GammaInv(s, p, 1 - p);

    // Inverse of the regularized upper incomplete gamma function
    internal static double GammaQInv(double s, double q) => GammaInv(s, 1 - q, q);

    // Solves P(s, x) = p or Q(s, x) = q, with p + q = 1 assured by the callers.
    // Iterates on the smaller of the two tails with logarithmic Newton steps,
    // doubling or halving x when a step leaves the positive range.
    private static double GammaInv(double s, double p, double q)
    {
        if (!(s > 0 && p >= 0 && p <= 1 && q >= 0 && q <= 1))
            return double.NaN;
        if (p == 0)
            return 0;
        if (q == 0)
            return double.PositiveInfinity;
        // Iterating on the smaller tail keeps its logarithm clear of the cancellation in 1 - p or
        // 1 - q.
        bool lower = p <= q;
        double x = GammaInvGuess(s, p, q, lower);
        // A guess that is not positive ends the search at 0.
        if (!(x > 0))
            return 0;
        for (int iter = 0; iter < MaxIterations; iter++)
        {
            double prefix = GammaPrefix(s, x),
                xn;
            if (lower)
            {
                double pi = GammaP(s, x);
                // This is a Newton step on ln P against ln x. Because dP/dx = x^(s-1) e^-x /
                // Gamma(s) = prefix / x, d(ln P)/d(ln x) = prefix / P, and working in logs keeps a
                // tiny p well conditioned.
                xn = x * Math.Exp(-Math.Log(pi / p) * pi / prefix);
                if (!(xn > 0 && xn < double.PositiveInfinity))
                    xn = 2 * x;
            }
            else
            {
                double qi = GammaQ(s, x);
                // This is a Newton step on ln Q against x, using d(ln Q)/dx = -prefix / (x Q).
                xn = x - Math.Log(q / qi) * qi * x / prefix;
                if (!(xn > 0 && xn < double.PositiveInfinity))
                    xn = 0.5 * x;
            }
            if (Math.Abs(xn - x) <= 4 * MachineEps * xn)
                return xn;
            x = xn;
        }
        return x;
    }

    // Initial guess for GammaInv: Wilson-Hilferty for s > 1, bounded below by the
    // small-x series P(s, x) ~ x^s / Gamma(s + 1) for the lower tail.
    private static double GammaInvGuess(double s, double p, double q, bool lower)
    {
        if (s > 1)
        {
            // Wilson-Hilferty gives x ~ s (1 - 1/(9s) + z sqrt(1/(9s)))^3.
            double z = lower ? NormalInv(p) : -NormalInv(q),
                c = 1 / (9 * s),
                w = 1 - c + z * Math.Sqrt(c),
                x = s * w * w * w;
            if (lower)
            {
                // From P(s, x) ~ x^s / Gamma(s + 1), x = (p Gamma(s + 1))^(1/s). This bound also
                // replaces a non-positive cube.
                double xSmall = Math.Exp((Math.Log(p) + RealSpecialFunctions.GammaLn(s + 1)) / s);
                if (!(x > xSmall))
                    x = xSmall;
            }
            return x;
        }
        double a = 1 - s * (0.253 + s * 0.12);
        // This inverts p = a x^s for p < a, otherwise q = (1 - a) e^(1 - x).
        return p < a ? Math.Pow(p / a, 1 / s) : 1 - Math.Log(q / (1 - a));
    }

    #endregion

    #region Chi-squared

    // Probability density function of the chi-squared distribution
    internal static double ChiSquaredPdf(double x, double k)
    {
        if (!(k > 0) || double.IsNaN(x))
            return double.NaN;
        if (x < 0 || double.IsPositiveInfinity(x))
            return 0;
        // At x = 0 the density is Inf for k < 2, 1/2 for k = 2 and 0 above that.
        if (x == 0)
            return k < 2 ? double.PositiveInfinity : k == 2 ? 0.5 : 0;
        // X/2 follows a gamma(k/2) law, so the density is GammaPrefix(k/2, x/2) / x.
        return GammaPrefix(0.5 * k, 0.5 * x) / x;
    }

    // Cumulative distribution function of the chi-squared distribution
    internal static double ChiSquaredCdf(double x, double k)
    {
        if (!(k > 0) || double.IsNaN(x))
            return double.NaN;
        return x <= 0 ? 0.0 : GammaP(0.5 * k, 0.5 * x);
    }

    // Inverse cumulative distribution function of the chi-squared distribution
    internal static double ChiSquaredInv(double p, double k) => 2 * GammaPInv(0.5 * k, p);

    #endregion

    #region Student t

    // Inverse Student t distribution.
    // Closed forms for nu = 1 and nu = 2, otherwise an iterative solution in the tail.
    internal static double StudentTInv(double p, double nu)
    {
        if (!(nu > 0 && p >= 0 && p <= 1))
            return double.NaN;
        if (p == 0)
            return double.NegativeInfinity;
        if (p == 1)
            return double.PositiveInfinity;
        if (p == 0.5)
            return 0.0;
        if (double.IsPositiveInfinity(nu))
            return NormalInv(p);
        bool neg = p < 0.5;
        // 1 - p is exact for p in [0.5, 1], so pp carries no rounding.
        double pp = neg ? p : 1 - p;
        // For nu = 1 the magnitude is cot(pi pp), and for nu = 2 it is (1 - 2pp) / sqrt(2pp(1 -
        // pp)). The sign comes from neg.
        double x = nu == 1
            ? 1 / double.TanPi(pp)
            : nu == 2 ? (1 - 2 * pp) / Math.Sqrt(2 * pp * (1 - pp)) : StudentTInvTail(pp, nu);
        return neg ? -x : x;
    }

    // Geometric bisection: the initial bracket can be [small, Inf].
    private static double Bisect(double lo, double hi)
    {
        if (double.IsPositiveInfinity(hi))
            return 2 * lo;
        if (lo == 0)
            return 0.5 * hi;
        // Over a wide bracket the geometric mean cuts it by orders of magnitude per step. Taking
        // the square roots separately keeps lo * hi from overflowing.
        return hi > 4 * lo ? Math.Sqrt(lo) * Math.Sqrt(hi) : 0.5 * (lo + hi);
    }

    // Inverse of the Student t cumulative distribution function for the tail probability pp < 0.5.
    // The root is searched on the negative axis with Halley-corrected Newton steps,
    // falling back to bisection when a step leaves the bracket [-xMax, 0].
    private static double StudentTInvTail(double pp, double nu)
    {
        double x = StudentTInvGuess(pp, nu, out double xMax, out bool isExact);
        if (isExact)
            return x;
        // The search runs on -x, the lower-tail quantile, and the sign is flipped back on return.
        double t = -x,
            lo = -xMax,
            hi = 0;
        for (int iter = 0; iter < MaxIterations; iter++)
        {
            double f = RealSpecialFunctions.StudentTCdf(t, nu) - pp;
            if (f == 0)
                break;
            // t lies on the negative axis, where the CDF increases, so f > 0 means the root is
            // below t.
            if (f > 0)
                hi = t;
            else
                lo = t;
            // The pdf's log derivative is -(nu + 1) t / (nu + t^2), so step is ratio times f''/f'.
            // Capping it at 1 keeps the Halley denominator at 0.5 or more, so the correction
            // cannot flip or blow up the step.
            double ratio = f / RealSpecialFunctions.StudentTPdf(t, nu),
                step = Math.Min(-(nu + 1) * t / (nu + t * t) * ratio, 1);
            double tn = t - ratio / (1 - 0.5 * step);
            if (Math.Abs(tn - t) <= 4 * MachineEps * Math.Abs(tn))
                return -tn;
            if (!(tn > lo && tn < hi))
                // If the next guess is outside the bracket, use bisection instead
                tn = -Bisect(-hi, -lo);
            t = tn;
        }
        return -t;
    }

    // Initial guess for StudentTInvTail. 'xMax' is the tail asymptote, which bounds the root.
    // Far in the tail a first-order correction of xMax is used, otherwise a Cornish-Fisher
    // expansion around the normal quantile y, rational in y^2:
    // x = y + z1/nu + z2/nu^2 + z3/nu^3 + z4/nu^4
    private static double StudentTInvGuess(double pp, double nu, out double xMax, out bool isExact)
    {
        double logNu = Math.Log(nu);
        // xMax = sqrt(nu) (StudentTConst(nu) / (pp sqrt(nu)))^(1/nu). It is evaluated in logs so a
        // tiny pp or a large nu does not overflow.
        xMax = Math.Exp(
            (Math.Log(RealSpecialFunctions.StudentTConst(nu)) - Math.Log(pp) - 0.5 * logNu)
                / nu
                + 0.5 * logNu
        );
        double c = nu * (nu + 1) / (2 * (nu + 2) * xMax * xMax);
        // When c^2 max(nu, 1) is below 1e-18, the next tail term is beyond double precision, so
        // xMax (1 - c) is final. An infinite xMax gives c = 0 and returns Inf.
        isExact = c * c * Math.Max(nu, 1) < 1e-18 || !double.IsFinite(xMax);
        if (c < 0.1)
            return xMax * (1 - c);
        double y = -NormalInv(pp),
            y2 = y * y;
        double z1 = (y2 + 1) * y / 4,
            z2 = ((5 * y2 + 16) * y2 + 3) * y / 96,
            z3 = (((3 * y2 + 19) * y2 + 17) * y2 - 15) * y / 384,
            z4 = ((((79 * y2 + 776) * y2 + 1482) * y2 - 1920) * y2 - 945) * y / 92160;
        double x = y + (z1 + (z2 + (z3 + z4 / nu) / nu) / nu) / nu;
        // The root never exceeds xMax, and a non-positive expansion is of no use here, so the
        // guess is kept inside the bracket.
        return x > 0 ? Math.Min(x, xMax) : xMax;
    }

    #endregion Student t
    
    #region Discrete distributions

    // Binomial probability mass function.
    internal static double BinomialPdf(double k, double n, double p)
    {
        if (!(IsNonNegativeInteger(n) && p >= 0 && p <= 1) || double.IsNaN(k))
            return double.NaN;
        // A non-integer k has zero mass.
        if (!IsNonNegativeInteger(k) || k > n)
            return 0;
        // For p < 0.5 the power is formed from -p itself, since 1 - p would drop low digits of p.
        // For p >= 0.5, 1 - p is exact.
        if (k == 0)
            return p < 0.5 ? Math.Exp(n * ((-p).Ln1pKahan())) : Math.Pow(1 - p, n);
        // For p in [0.5, 1], p - 1 is exact.
        if (k == n)
            return p > 0.5 ? Math.Exp(n * (p - 1).Ln1pKahan()) : Math.Pow(p, n);
        if (p == 0 || p == 1)
            return 0;
        // C(n, k) = n/(k(n - k)) / B(k, n - k).
        return (
                RealSpecialFunctions.BetaIncPrefactor(p, k, n - k)
                * (n / (k * (n - k)))
            );
    }

    // Binomial cumulative distribution function.
    internal static double BinomialCdf(double k, double n, double p)
    {
        if (!(IsNonNegativeInteger(n) && p >= 0 && p <= 1) || double.IsNaN(k))
            return double.NaN;
        // A non-integer k counts the outcomes up to floor(k).
        k = Math.Floor(k);
        return k < 0 ? 0 : k >= n ? 1.0 : RealSpecialFunctions.IncompleteBeta(p, k + 1, n - k, true);
    }

    // Poisson probability mass function.
    internal static double PoissonPdf(double k, double lambda)
    {
        if (!(lambda >= 0 && !double.IsPositiveInfinity(lambda)) || double.IsNaN(k))
            return double.NaN;
        if (!IsNonNegativeInteger(k))
            return 0;
        // e^-lambda lambda^k / k! = GammaPrefix(k + 1, lambda) / lambda. lambda = 0 with k > 0
        // gives 0, avoiding 0/0.
        return k == 0 ? Math.Exp(-lambda)
            : lambda == 0 ? 0 : GammaPrefix(k + 1, lambda) / lambda;
    }

    // Poisson cumulative distribution function.
    internal static double PoissonCdf(double k, double lambda)
    {
        if (!(lambda >= 0 && !double.IsPositiveInfinity(lambda)) || double.IsNaN(k))
            return double.NaN;
        k = Math.Floor(k);
        // P(X <= k) = Q(k + 1, lambda).
        return k < 0 ? 0 : lambda == 0 ? 1 : GammaQ(k + 1, lambda);
    }

    #endregion
}

public ref struct SplitEnumerator(ReadOnlySpan<char> span, char delimiter)
{
    private ReadOnlySpan<char> _span = span;
    private readonly char _delimiter = delimiter;

    // Return the enumerator instance.
    public readonly SplitEnumerator GetEnumerator() => this;

    // Advance to the next delimited substring.
    public bool MoveNext()
    {
        // Empty input yields no items.
        if (_span.IsEmpty)
            return false;
        int index = _span.IndexOf(_delimiter);
        // Without a delimiter the remainder is the last item. A trailing delimiter leaves an empty
        // rest, so no empty item follows it, while leading or doubled delimiters yield empty
        // items: "a,,b," gives "a", "", "b".
        if (index < 0)
        {
            Current = _span;
            _span = default;
        }
        else
        {
            Current = _span[..index];
            _span = _span[(index + 1)..];
        }

        return true;
    }

    // Return the current substring. This value is only valid once MoveNext succeeds.
    public ReadOnlySpan<char> Current { readonly get; private set; }

    // Return whether the input span has been completely consumed.
    public readonly bool IsEmpty => _span.IsEmpty;
}
