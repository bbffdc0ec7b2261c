using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RailroadsAutomation
{
    /// <summary>Validated persistent jobs; exactly one running job at a time; other jobs stay editable.</summary>
    [Serializable]
    public sealed class OrderBook
    {
        public int Format = 2;
        public string Selected = "Линия1";
        public List<Job> Jobs = new List<Job>();

        /// <summary>
        /// Throws if no job matches Selected; Read and Select keep Selected pointing at an existing
        /// job.
        /// </summary>
        public Job Current => Jobs.First(j => Same(j.Line, Selected));
        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Preserves already anchored v0.2 order. A v0.1 plain order becomes its single Line1.
        /// Corrupt data is rejected rather than reaching a native claim/window method.
        /// </summary>
        public static OrderBook Read(string json, string fallback)
        {
            // Input longer than 524288 characters is rejected before any JSON parsing, matching
            // the limit Write enforces on output.
            if ((json ?? "").Length > 524288)
                throw new InvalidOperationException(L.Key("raa_orderbook_001"));
            OrderBook book;

            // Null or empty input and Format 1 documents both take the legacy path; a non-object
            // JSON root makes JObject.Parse throw here.
            if (string.IsNullOrEmpty(json) || (int?)JObject.Parse(json)["Format"] == 1)
            {
                var legacy = Job.Read(json);
                book = new OrderBook();
                // A legacy job with no segments and no pending work takes the fallback name, so an
                // empty old save does not keep a stale line name.
                legacy.Line = JobRules.Line(legacy.Segments.Count > 0 || legacy.Pending is not null ? legacy.Line : fallback);
                book.Selected = legacy.Line;
                book.Jobs.Add(legacy);
            }
            else book = JsonConvert.DeserializeObject<OrderBook>(json);

            // A book must hold between 1 and 32 jobs so that Current always finds a job and
            // Select's 32 limit holds after loading.
            if (book == null || book.Format != 2 || book.Jobs == null || book.Jobs.Count == 0 || book.Jobs.Count > 32)
                throw new InvalidOperationException(L.Key("raa_orderbook_002"));

            book.Selected = JobRules.Line(book.Selected);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var job in book.Jobs)
            {
                if (job == null) throw new InvalidOperationException(L.Key("raa_orderbook_003"));
                job.Line = JobRules.Line(job.Line);
                // Round-trips each job through Job.Read so that every saved job, not only the
                // selected one, gets the same validation as a single job.
                Job.Read(job.Write());
                // Names are compared ignoring case, matching Same, so "line1" and "Line1" count as
                // duplicates.
                if (!names.Add(job.Line)) throw new InvalidOperationException(L.Key("raa_orderbook_004"));
            }

            if (!names.Contains(book.Selected)) throw new InvalidOperationException(L.Key("raa_orderbook_005"));
            // At most one job may have a Pending value; this enforces the one-running-job rule on
            // load.
            if (book.Jobs.Count(j => j.Pending != null) > 1)
                throw new InvalidOperationException(L.Key("raa_orderbook_006"));
            return book;
        }

        /// <summary>Creates an empty saved job (up to 32) and selects it.</summary>
        public void Select(string line)
        {
            // The name is normalised first so the case-insensitive lookup and the stored name both
            // use the JobRules form.
            line = JobRules.Line(line);
            var job = Jobs.FirstOrDefault(j => Same(j.Line, line));

            if (job == null)
            {
                if (Jobs.Count >= 32) throw new InvalidOperationException(L.Key("raa_orderbook_007"));
                job = new Job { Line = line };
                Jobs.Add(job);
            }

            // Takes the stored job's spelling, so selecting "line1" when "Line1" exists keeps
            // "Line1".
            Selected = job.Line;
        }

        /// <summary>Replace one, including the running job, without changing other saved jobs.</summary>
        public void Put(Job job)
        {
            // Matching is by line name, ignoring case; Put never adds a job, so an unknown name
            // throws instead of growing the book.
            int found = Jobs.FindIndex(j => Same(j.Line, job.Line));
            if (found < 0) throw new InvalidOperationException(L.Key("raa_orderbook_008"));
            Jobs[found] = job;
        }

        /// <summary>JSON of the whole book, bounded by the same size limit as Read.</summary>
        public string Write()
        {
            string value = JsonConvert.SerializeObject(new
            {
                Format,
                Selected,
                Jobs,
            }, Newtonsoft.Json.Formatting.None);
            // The same 524288-character limit as Read, so anything written can be read back.
            if (value.Length > 524288) throw new InvalidOperationException(L.Key("raa_orderbook_009"));
            return value;
        }
    }
}
