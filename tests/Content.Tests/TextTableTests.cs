/*
 * Scans the C# sources of three project folders for every text-table lookup written with a literal
 * key, then checks through BEText that each language the code passes to SetLanguage returns
 * non-empty text for every collected key. A separate check covers the perk price table read with
 * no language set. A second test shows that a backslash-n in a table entry becomes a real line
 * break. BEText's language is static, so both tests put it back to "E" in a finally block, whether
 * they pass or fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FenmeNia;
using Xunit;

namespace ContentTests
{
    public class TextTableTests
    {
        /// <summary>
        /// Walks up from the test output directory to the first ancestor holding dotnet-tools.json,
        /// then joins the text of every .cs file under each folder's src tree with newlines. If no
        /// ancestor has the file, root ends up null and Path.Combine throws.
        /// </summary>
        static string Sources()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "dotnet-tools.json")))
                root = Path.GetDirectoryName(root);
            return string.Join("\n", new[] { "003_FenmeNia", "004_PlainSightServer", "007_PlainSight" }
                .SelectMany(d => Directory.GetFiles(Path.Combine(root, d, "src"), "*.cs", SearchOption.AllDirectories))
                .Select(File.ReadAllText));
        }

        /// <summary>
        /// Yields capture group 1 of every match of every pattern, in pattern order, duplicates
        /// included. The result is lazy, so each enumeration (Count, then once per language) runs
        /// the regexes again.
        /// </summary>
        static IEnumerable<string> Keys(string code, params string[] patterns)
        {
            return patterns.SelectMany(p => Regex.Matches(code, p).Select(m => m.Groups[1].Value));
        }

        // Every key the code looks up with a literal (or a name built from one) must give text in
        // every language the language screen offers, read through BEText as the game reads it.
        [Fact]
        public void EveryLanguageHasEveryKeyTheCodeLooksUp()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            string code = Sources();
            // Maps each table file to the keys it must hold. A GetWrappedText("X") call needs both
            // X and XPOS in welcome.txt, and the death screen also needs TIP0 to TIP3, from
            // Range(0, 4).
            Dictionary<string, IEnumerable<string>> tables = new Dictionary<string, IEnumerable<string>>
            {
                { "UIText.txt", Keys(code, @"m_UIText\[""([^""]+)""\]") },
                { "welcome.txt", Keys(code, @"m_welcomeText\[""(\w+)""\]", @"GetWrappedText\(""(\w+)""\)")
                    .Concat(Keys(code, @"GetWrappedText\(""(\w+)""\)").Select(k => k + "POS")) },
                { "bling.txt", Keys(code, @"m_blingText\[""(\w+)""\]", @"TriggerBling\(BlingType\.\w+, ""(\w+)""", @"BlingTimerCounter\(\d+, *""(\w+)""\)") },
                { "deathScreen.txt", Keys(code, @"m_deathScreenText\[""(\w+)""\]").Concat(Enumerable.Range(0, 4).Select(i => "TIP" + i)) },
                { "perks.txt", Keys(code, @"m_perkText\[""(\w+)""\]") },
                { "register.txt", Keys(code, @"registerText\[""(\w+)""\]") },
                { "tutorial.txt", Keys(code, @"tutText\[""(\w+)""\]") },
            };
            // The language codes come from the code's own SetLanguage literals, so the list is
            // checked against exactly these five sorted codes.
            string[] languages = Keys(code, @"BEText\.SetLanguage\(""(\w+)""\)").Distinct().ToArray();
            Assert.Equal(new[] { "E", "F", "G", "I", "S" }, languages.OrderBy(l => l));
            // Guards against patterns that quietly stop matching after a rename: with near-empty
            // key lists the main check would pass with nothing tested.
            Assert.True(tables["UIText.txt"].Count() > 90 && tables["bling.txt"].Count() > 30);

            List<string> missing = new List<string>();
            try
            {
                foreach (string language in languages)
                {
                    BEText.SetLanguage(language);
                    foreach (KeyValuePair<string, IEnumerable<string>> table in tables)
                    {
                        BEText text = new BEText(table.Key);
                        // A key counts as missing when the indexer gives an empty string, and each
                        // one is recorded as, for example, "F/bling.txt: KEY".
                        missing.AddRange(table.Value.Distinct().Where(k => text[k] == "").Select(k => language + "/" + table.Key + ": " + k));
                    }
                }
                BEText.SetLanguage("");
                BEText prices = new BEText("pperkPriceList.txt");
                // Range(1, 9) yields 1 to 9, so PPerk1Cost through PPerk9Cost must be priced.
                missing.AddRange(Enumerable.Range(1, 9).Select(i => "PPerk" + i + "Cost").Where(k => prices[k] == ""));
            }
            finally
            {
                BEText.SetLanguage("E");
            }
            // Missing keys are gathered across all languages first, so one failure lists every gap
            // at once.
            Assert.Empty(missing);
        }

        // A table writes a line break as backslash and n.
        [Fact]
        public void AnEscapedNewlineInATextTableBreaksTheLine()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Directory.CreateDirectory("Content/Text/T");
            // The file holds one entry, key TWO then '#' then text, and the doubled backslash in
            // the C# literal writes a literal backslash and n into the file.
            File.WriteAllText("Content/Text/T/lines.txt", "TWO#first\\nsecond\n");
            try
            {
                // "T" is a language folder made only for this test, so the entry is read through
                // the normal per-language path.
                BEText.SetLanguage("T");
                Assert.Equal("first\nsecond", new BEText("lines.txt")["TWO"]);
            }
            finally
            {
                BEText.SetLanguage("E");
            }
        }
    }
}
