namespace GoldBox.Data.Por;

/// <summary>
/// FIRSTMON spell names: contiguous fixed-size records, each starting with a Pascal
/// name. The scan tries every stride and keeps a run of at least <see cref="MinRun"/>
/// plausible records, preferring the largest stride; entry k is the Pascal string at
/// +k*stride. Found by search, not by offset constant.
/// </summary>
public static class PorSpellNames
{
    /// <summary>Records at least this long qualify as a spell run.</summary>
    public const int MinRun = 50;

    /// <summary>The names of the chosen spell run, or an empty list when none qualifies.</summary>
    public static List<string> Scan(byte[] image)
    {
        // Because strides grow in the outer loop and the test is >=, the last qualifying run at
        // the largest stride wins, not the longest run.
        int bestAt = 0, bestStride = 0, bestRun = 0;
        for (int stride = 12; stride <= 48; stride++)
        {
            for (int at = 0; at + stride * MinRun < image.Length; at++)
            {
                int run = Run(image, at, stride);
                if (run >= MinRun && stride >= bestStride)
                    (bestAt, bestStride, bestRun) = (at, stride, run);
                // This resumes one byte past the start of the run's last record, so records inside
                // the run are never retried as starts. Example: stride 20, run 50 at 100 gives
                // next start 1081.
                if (run >= MinRun)
                    at += (run - 1) * stride;          // skip past the run
            }
        }
        var names = new List<string>();
        if (bestRun < MinRun) return names;
        for (int k = 0; k < bestRun; k++)
            names.Add(System.Text.Encoding.Latin1.GetString(
                image, bestAt + k * bestStride + 1, image[bestAt + k * bestStride]));
        return names;
    }

    /// <summary>The longest leading run of plausible spell records at <paramref name="stride"/>.</summary>
    private static int Run(byte[] b, int o, int stride)
    {
        int n = 0;
        for (int k = o; k + stride <= b.Length; k += stride, n++)
        {
            byte len = b[k];
            // A record needs a length of 3 to stride-1 and an uppercase ASCII first letter.
            // Staying under stride also keeps the name inside the record.
            if (len < 3 || len >= stride || !char.IsAsciiLetterUpper((char)b[k + 1])) return n;
            for (int i = 1; i <= len; i++)
            {
                byte c = b[k + i];
                if (!(char.IsAsciiLetter((char)c) || "' ,-".IndexOf((char)c) >= 0
                    || char.IsAsciiDigit((char)c))) return n;
            }
        }
        return n;
    }
}
