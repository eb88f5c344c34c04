/*
 * Holds a region's id, name and native name, loads every region from a CSV into its nation, and
 * chooses which name to show. Each CSV row reads as nation id, region id, name and native name.
 * Consecutive rows for the same nation reuse the last nation looked up instead of searching the
 * dictionary again.
 */
using System;
using System.IO;

namespace Drasania.Net {

    [Serializable]
    public class Region {
        public Region() {}
        public Region(string id, string name, string nativeName) {
            this.id = id;
            this.name = name;
            this.nativeName = nativeName;
        }

        public string id { get; private set; }
        public string name { get; private set; }
        public string nativeName { get; private set; }

        static string RegionsPath {
            get {
                return Path.Combine(Paths.AppContentDataPath, "TurboNet/Regions.csv");
            }
        }

        public static void LoadRegions(System.Collections.Generic.Dictionary<string, Nation> nations) {
            UnityEngine.Debug.Log("Loading Regions.");

            Nation lastNation = null;

            // One four-column buffer is refilled by each ReadNextLine call, and its values are
            // taken into a new Region before the next read.
            var line = new String[4];
            using (var csv = new CSVReader(RegionsPath)) {
                while (csv.ReadNextLine(line)) {
                    var nationId = line[0];
                    var region = new Region(line[1], line[2], line[3]);
                    
                    Nation nation;
                    if (lastNation != null && lastNation.id == nationId) {
                        nation = lastNation;
                    } else {
                        // A nation id missing from the dictionary throws KeyNotFoundException and
                        // stops loading.
                        nation = nations[nationId];
                        lastNation = nation;
                    }

                    nation.AddRegion(region);
                }
            }
        }

        /// <summary>
        /// The native name is shown only when the current language belongs to the nation; otherwise
        /// the plain name is used.
        /// </summary>
        public string GetNativeNameForCurrentLanguage(Nation nation) {
            if (Language.HasLanguageInNation(Language.CurrentLanguage(), nation.id)) {
                return this.TryGetNativeName();
            } else {
                return this.name;
            }
        }

        public string TryGetNativeName() {
            if (string.IsNullOrEmpty(this.nativeName)) {
                return this.name;
            } else {
                return this.nativeName;
            }
        }

        public override string ToString() { return name; }
    }
}
