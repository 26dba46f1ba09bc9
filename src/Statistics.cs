/*
 * Sums up pressure readings in one pass: a count, systolic and diastolic sums and extremes, and a
 * pulse sum taken only over readings with a positive pulse. Averages and display strings come from
 * these. Averages are computed on each read.
 */
using System.Collections.Generic;
using System.Linq;

namespace MaestroPressure
{
    public sealed class Statistics
    {
        public int Count;
        public int PulseCount;
        /// <summary>
        /// Starts at int.MaxValue so the first reading replaces it; with no readings the minimums
        /// keep that value, so check Count first.
        /// </summary>
        public int MinSys = int.MaxValue;
        public int MaxSys;
        public int MinDia = int.MaxValue;
        public int MaxDia;
        /// <summary>
        /// Sums are long so that totals over many readings cannot overflow int.
        /// </summary>
        private long sys;
        private long dia;
        private long pulse;
        public double Sys { get { return Count == 0 ? 0 : (double)sys / Count; } }
        public double Dia { get { return Count == 0 ? 0 : (double)dia / Count; } }
        /// <summary>
        /// F0 rounds each average; systolic sum 250 and diastolic sum 162 over 2 readings give "125
        /// / 81".
        /// </summary>
        public string Mean { get { return Count == 0 ? "—" : string.Format("{0:F0} / {1:F0}", Sys, Dia); } }
        /// <summary>
        /// Divides by PulseCount, not Count, so readings without a pulse do not pull the average
        /// down; a dash is shown when none had one.
        /// </summary>
        public string Pulse { get { return PulseCount == 0 ? "—" : string.Format("{0:F0} уд/мин", (double)pulse / PulseCount); } }
        public static Statistics For(IEnumerable<Reading> rows)
        {
            Statistics result = new Statistics();
            foreach (Reading row in rows)
            {
                result.Count++;
                result.sys += row.sys;
                result.dia += row.dia;
                result.MinSys = System.Math.Min(result.MinSys, row.sys);
                result.MaxSys = System.Math.Max(result.MaxSys, row.sys);
                result.MinDia = System.Math.Min(result.MinDia, row.dia);
                result.MaxDia = System.Math.Max(result.MaxDia, row.dia);
                // A zero or negative pulse counts as missing.
                if (row.pulse > 0) {
                    result.PulseCount++;
                    result.pulse += row.pulse;
                }
            }
            return result;
        }
    }
}
