/*
 * Reads instrument settings once from instrument_layout.txt under the common application data
 * folder and shares them through GetLayout. Load walks the file line by line, SplitLine turns each
 * line into a key and a value, and the switch copies known keys into properties. Unknown keys and
 * lines that don't parse are ignored.
 */
using System;
using System.IO;
using System.Linq;

namespace Telvanex.Shared;

public class InstrumentLayout
    {
        /// <summary>
        /// Plain pair returned by SplitLine; a null from SplitLine means the line is skipped.
        /// </summary>
        private class KeyValue
        {
            internal readonly string Key;
            internal readonly string Value;

            public KeyValue(string key, string value)
            {
                this.Key = key;
                this.Value = value;
            }
        }

        /// <summary>
        /// Keeps this default unless the file has a PressureControllerVersion line.
        /// </summary>
        public string PressureControllerVersion { get; private set; } = "MFCS2";
        public string LightPath { get; private set; }
        public string BarcodeReaderPort { get; private set; }

        /// <summary>
        /// COM port of the tunable lens; null when no lens is attached.
        /// </summary>
        public string LensPort { get; private set; }
        public string TempDir { get; private set; }
        public string NetworkConfig { get; private set; }

        private InstrumentLayout()
        { }

        private void Load()
        {
            // A missing or unreadable file makes Load throw, and GetLayout then leaves the cache
            // empty, so the next call tries again.
            using var reader = new StreamReader(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telvanex", "CAPA", "instrument_layout.txt"));
            string line = null;
            //read line by line, parse used keys, for unused, unknown and invalid lines, do nothing -> ignore them
            while ((line = reader.ReadLine()) != null)
            {
                KeyValue kv = SplitLine(line);

                if (kv == null)
                {
                    continue;
                }

                // Keys match case-sensitively, and a key repeated in the file ends with its last
                // value.
                switch (kv.Key)
                {
                    case "LightPath":
                        LightPath = kv.Value;
                        break;
                    case "BarcodeReaderPort":
                        BarcodeReaderPort = kv.Value;
                        break;
                    case "LensPort":
                        LensPort = kv.Value;
                        break;
                    case "TempDir":
                        TempDir = kv.Value;
                        break;
                    case "NetworkConfig":
                        NetworkConfig = kv.Value;
                        break;
                    case "PressureControllerVersion":
                        PressureControllerVersion = kv.Value;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Example: `LensPort = "COM3" # lens` is cut before '#', split at the first '=', and
        /// yields key LensPort and value COM3.
        /// </summary>
        private KeyValue SplitLine(string line)
        {
            //At the beginning, read all non-comment characters, so the parsing is much more error proof for comments
            string usedCharacters = new(line.TakeWhile(x => x != '#').ToArray());

            // The limit of two keeps any further '=' in the value, so "a=b=c" gives key a and
            // value b=c. A line with no '=' yields null.
            var parts = usedCharacters.Split(new[] { '=' }, 2);
            if (parts.Length != 2)
            {
                return null;
            }

            var key = parts[0];
            var value = parts[1];

            key = key.Trim();
            value = value.Trim();
            value = value.Trim('\"');

            return new KeyValue(key, value);
        }
        private static InstrumentLayout layout;
        private static readonly object lockGetLayout = new();

        /// <summary>
        /// Lazy singleton. The lock makes concurrent callers share one load, and the new instance
        /// is stored only after Load completes.
        /// </summary>
        public static InstrumentLayout GetLayout()
        {
            lock (lockGetLayout)
            {
                if (layout == null)
                {
                    var newLayout = new InstrumentLayout();
                    newLayout.Load();
                    layout = newLayout;
                }
                return layout;
            }
        }
    }
