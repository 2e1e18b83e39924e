/*
 * Tests the HTML report and the local sky server. Both are fed the same two observations, parsed
 * from 80-column lines at two stations. The report test checks that the text is escaped, that
 * empty chart sections are left out, that there is one row per observation, and that the Aladin
 * page is embedded when its flag is set. The server test starts D3CelestialServer, changes its
 * records and survey between requests, and reads back the observations array embedded in each
 * served page. After Dispose, a request must fail.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

namespace MpcObsFilmStudio.Tests
{
    public class ReportAndServerTests
    {
        private static string Obs80(string id12, string date, string ra, string dec, string mag, string code)
        {
            // The prefix is padded to 65 columns, then the magnitude and band are padded to 12 and
            // the station code is added, which gives 80 columns.
            return (id12 + "  C" + date + " " + ra + " " + dec).PadRight(65) + mag.PadRight(12) + code;
        }

        /// <summary>Two observations analysed at bundled stations.</summary>
        private static List<ObservationRecord> Analysed()
        {
            var lines = new[]
            {
                Obs80("     K24A01B", "2024 01 05.12345", "10 20 30.12", "+15 30 45.1", "19.5 G", "G96"),
                Obs80("00433       ", "2024 01 06.50000", "03 00 00.00", "-05 10 20.0", "12.1 V", "703")
            };
            var records = Obs80AnalysisEngine.Analyze(lines, new AnalysisSettings(), null).Records;
            Assert.Equal(2, records.Count);
            return records;
        }

        private static List<Dictionary<string, object>> EmbeddedObservations(string html)
        {
            // The non-greedy match takes the JSON array assigned to observations, up to the first
            // semicolon that ends a line.
            var match = Regex.Match(html, @"var observations = (\[.*?\]);\n");
            Assert.True(match.Success);
            return new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(match.Groups[1].Value);
        }

        private static string Get(string url)
        {
            // Setting no proxy keeps loopback requests off any system proxy, and the page is
            // decoded as UTF-8.
            using (var client = new WebClient { Proxy = null, Encoding = System.Text.Encoding.UTF8 })
                return client.DownloadString(url);
        }

        [Fact]
        public void ReportHoldsPeriodChartsAndRowsAndLeavesOutEmptyCharts()
        {
            var records = Analysed();
            records[0].Note = "Hinweis <a&b>";
            // Empty SVG strings stand for charts with no data. The XML declaration in front of the
            // first SVG has to be stripped before the SVG is inlined.
            string html = HtmlReportExporter.ToHtml(records, "2024-01-05 bis 2024-01-06 <UTC>", "Stationen: 15", new AnalysisSettings(),
                "<?xml version=\"1.0\"?><svg id=\"mag\"></svg>", "<svg id=\"sky\"></svg>", "", "", "", "", "<svg id=\"decalt\"></svg>", "", "<svg id=\"classes\"></svg>", false);

            Assert.Contains("2024-01-05 bis 2024-01-06 &lt;UTC&gt;", html);
            Assert.Contains("Stationen: 15", html);
            Assert.Contains("<svg id=\"mag\"></svg>", html);
            Assert.DoesNotContain("<?xml", html);
            Assert.Contains("<svg id=\"sky\"></svg>", html);
            Assert.Contains("<svg id=\"decalt\"></svg>", html);
            Assert.Contains("<svg id=\"classes\"></svg>", html);
            Assert.DoesNotContain("<h2>Elongation</h2>", html);
            Assert.DoesNotContain("<h2>Azimut/Höhe</h2>", html);
            Assert.DoesNotContain("aladin", html, System.StringComparison.OrdinalIgnoreCase);
            // Summary and one row per observation with the grid's formats.
            Assert.Contains("<th>Beobachtungen</th><td>2</td>", html);
            // Stations are counted once each and listed in sorted order.
            Assert.Contains("<th>Stationen</th><td>2 (703, G96)</td>", html);
            Assert.Contains("Klasse nummeriert</th><td>1</td>", html);
            Assert.Contains("<td>10 20 30.12</td><td>+15 30 45.1</td><td>19.50</td><td>G96</td>", html);
            Assert.Contains("<td>03 00 00.00</td><td>-05 10 20.0</td><td>12.10</td><td>703</td>", html);
            Assert.Contains("Hinweis &lt;a&amp;b&gt;", html);
            Assert.Contains("<td>" + records[1].SunElongationDeg.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "</td>", html);
            // The numbered object 00433 is shown as 433.
            Assert.Equal(2, Regex.Matches(html, "<td>(K24A01B|433)</td>").Count);

            string withAladin = HtmlReportExporter.ToHtml(records, "", "", new AnalysisSettings(), "", "", "", "", "", "", "", "", "", true);
            Assert.Contains("aladin.js", withAladin);
            Assert.Equal(2, EmbeddedObservations(withAladin).Count);
            // When every chart string is empty, no figure is written.
            Assert.DoesNotContain("<figure>", withAladin);
        }

        [Fact]
        public void ServerServesCurrentObservationsAndSurveyOnLoopbackUntilDisposed()
        {
            var records = Analysed();
            var server = new D3CelestialServer();
            server.Start();
            try
            {
                Assert.StartsWith("http://127.0.0.1:", server.AladinUrl);
                server.SetAladinSurvey("P/2MASS/color");
                // A record without coordinates is dropped, so only 2 of the 3 records are counted.
                server.SetRecords(records.Concat(new[] { new ObservationRecord { ObjectId = "NoCoords" } }).ToList());
                Assert.Equal(2, server.ObservationCount);

                // A query string such as a cache buster still returns the Aladin page.
                string page = Get(server.AladinUrl + "?t=1");
                Assert.Contains("P/2MASS/color", page);
                var embedded = EmbeddedObservations(page);
                Assert.Equal(records.Select(r => r.ObjectId), embedded.Select(o => (string)o["id"]));
                Assert.Equal((double)records[0].RaDeg, System.Convert.ToDouble(embedded[0]["ra"]), 5);

                // The records and the survey are replaced between requests, and the next page must
                // show the current state.
                server.SetRecords(records.Skip(1).ToList());
                server.SetAladinSurvey("P/DSS2/color");
                page = Get(server.AladinUrl);
                Assert.Equal(new[] { records[1].ObjectId }, EmbeddedObservations(page).Select(o => (string)o["id"]));
                Assert.Contains("P/DSS2/color", page);
                Assert.Single(EmbeddedObservations(Get(server.SkyUrl)));
            }
            finally
            {
                server.Dispose();
            }
            // After Dispose the listener is gone, so the request fails.
            Assert.Throws<WebException>(() => Get(server.SkyUrl));
        }

        [Fact]
        public void FallbackPagesEscapeTheirText()
        {
            string error = D3CelestialServer.ErrorHtml("Port <belegt> & \"fehlt\"");
            Assert.Contains("Port &lt;belegt&gt; &amp; &quot;fehlt&quot;", error);
            Assert.DoesNotContain("<belegt>", error);
            string info = D3CelestialServer.AladinInfoHtml("http://127.0.0.1:5000/aladin.html?a=1&b=2", 7);
            // The URL inside the href attribute is escaped as well, so & becomes &amp;.
            Assert.Contains("href=\"http://127.0.0.1:5000/aladin.html?a=1&amp;b=2\"", info);
            Assert.Contains("7 Beobachtungen", info);
            // An empty URL gives the page saying the server was not started.
            Assert.Contains("nicht gestartet", D3CelestialServer.AladinInfoHtml("", 0));
        }
    }
}
