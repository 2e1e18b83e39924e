/*
 * Serves two HTML pages over a loopback HttpListener: an equirectangular whole-sky canvas chart
 * and a CDS Aladin Lite view. Start picks a port, starts the listener and hands it to a background
 * thread. That thread's Serve loop handles one request at a time through Answer. SetRecords and
 * SetAladinSurvey replace the shared record list and survey id under the sync lock, and Answer
 * reads both under the same lock, so each request sees one consistent pair. Both pages embed the
 * records as JSON from ToJson. Dispose closes the listener, which ends the serve loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Small HTTP server on 127.0.0.1 with a free port. It serves a self-drawn sky chart and a CDS
    /// Aladin Lite page, both built per request from the records last given to SetRecords. The
    /// Aladin script and its survey images are loaded by the browser from CDS.
    /// </summary>
    internal sealed class D3CelestialServer : IDisposable
    {
        /// <summary>
        /// The viewing browser fetches this script itself, so the Aladin page needs network access
        /// on that side, not in this process.
        /// </summary>
        private const string AladinScriptUrl = "https://aladin.cds.unistra.fr/AladinLite/api/v3/latest/aladin.js";
        private readonly object sync = new object();
        /// <summary>
        /// Only ever replaced as a whole and never changed in place, so a reference taken under the
        /// lock stays valid after the lock is released.
        /// </summary>
        private List<ObservationRecord> records = new List<ObservationRecord>();
        private string survey = "P/DSS2/color";
        private HttpListener listener;
        /// <summary>
        /// Zero until Start assigns it, so SkyUrl and AladinUrl read before Start carry port 0.
        /// </summary>
        private int port;

        public string SkyUrl { get { return BaseUrl + "sky.html"; } }
        public string AladinUrl { get { return BaseUrl + "aladin.html"; } }

        /// <summary>
        /// Number of records with RA and Dec, the only ones SetRecords keeps.
        /// </summary>
        public int ObservationCount { get { lock (sync) return records.Count; } }

        /// <summary>
        /// The trailing slash matters, because HttpListener only accepts prefixes that end in a
        /// slash.
        /// </summary>
        private string BaseUrl { get { return "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/"; } }

        /// <summary>
        /// Takes a free loopback port from the system and serves on a background thread. A second
        /// call does nothing.
        /// </summary>
        public void Start()
        {
            lock (sync)
            {
                if (listener != null) return;
                // Binding to port 0 makes the system pick a free port. The number is read and the
                // probe socket released so that the HttpListener can register the same port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener = new HttpListener();
                listener.Prefixes.Add(BaseUrl);
                listener.Start();
                var worker = new Thread(Serve) { IsBackground = true, Name = "D3CelestialServer" };
                // The listener goes in as the thread argument, so the loop keeps serving the
                // instance it started with after Dispose sets the field to null.
                worker.Start(listener);
            }
            RuntimeLog.Info("Lokaler Kartenserver gestartet: " + BaseUrl);
        }

        /// <summary>
        /// Copies the records with RA and Dec, so later changes to the caller's list do not reach
        /// the pages.
        /// </summary>
        public void SetRecords(List<ObservationRecord> list)
        {
            // Filtering and copying run outside the lock; only the reference swap is locked, so a
            // request in progress waits at most for that assignment.
            var copy = list == null ? new List<ObservationRecord>() : list.Where(HasCoordinates).ToList();
            lock (sync) records = copy;
        }

        public void SetAladinSurvey(string surveyId)
        {
            if (string.IsNullOrWhiteSpace(surveyId)) return;
            // A blank id is ignored and the previous survey stays. Surrounding spaces are trimmed
            // before storing.
            lock (sync) survey = surveyId.Trim();
        }

        public void Dispose()
        {
            HttpListener old;
            // Swapping the field to null under the lock means a second Dispose finds null and
            // returns. It also lets a later Start create a fresh listener.
            lock (sync) { old = listener; listener = null; }
            if (old == null) return;
            // A failure while closing is only logged, so Dispose never throws.
            try { old.Close(); } catch (Exception ex) { RuntimeLog.Error("Kartenserver beenden", ex); }
        }

        public static string ErrorHtml(string message)
        {
            // The message is HTML-encoded and a null message shows as empty text.
            return Page("Fehler", "<h2>Karte nicht verfügbar</h2><p>" + WebUtility.HtmlEncode(message ?? "") + "</p>");
        }

        /// <summary>
        /// Shown where no embedded browser can run Aladin Lite: the count and a link to open the
        /// page in the default browser.
        /// </summary>
        public static string AladinInfoHtml(string url, int count)
        {
            string body = "<h2>CDS Aladin Lite</h2><p>" + count.ToString(CultureInfo.InvariantCulture) + " Beobachtungen mit RA/DEC.</p>";
            // An empty or null url means the server has no address yet, so only a notice is shown;
            // otherwise the link text and href are both HTML-encoded.
            body += string.IsNullOrEmpty(url)
                ? "<p>Der lokale Kartenserver ist noch nicht gestartet.</p>"
                : "<p>Die eingebettete Ansicht ist hier nicht verfügbar. Bitte 'Extern öffnen' benutzen oder im Browser öffnen:<br><a href=\"" + WebUtility.HtmlEncode(url) + "\">" + WebUtility.HtmlEncode(url) + "</a></p>";
            return Page("CDS Aladin Lite", body);
        }

        /// <summary>
        /// Aladin Lite view centred on the given records (all with RA and Dec), each record a
        /// catalogue source. Also used by the HTML report.
        /// </summary>
        internal static string AladinBlock(List<ObservationRecord> list, string surveyId, string height)
        {
            // With an empty list the view stays at RA 0, Dec 0 with the widest field of 180
            // degrees.
            double ra = 0, dec = 0, fov = 180;
            if (list.Count > 0)
            {
                // Mean of the unit vectors gives a centre that also works across RA 0/360.
                double x = 0, y = 0, z = 0;
                foreach (var r in list)
                {
                    double a = r.RaDeg.Value * Math.PI / 180, d = r.DecDeg.Value * Math.PI / 180;
                    x += Math.Cos(d) * Math.Cos(a); y += Math.Cos(d) * Math.Sin(a); z += Math.Sin(d);
                }
                // Atan2 returns -180..180 degrees; adding 360 and taking the remainder maps that
                // to 0..360. Example: records at RA 359 and RA 1, both Dec 0, give y = sin 359° +
                // sin 1° = 0 and x = 2 cos 1°, so the centre is RA 0, where a plain mean of RA
                // would give 180.
                ra = (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
                // Declination is the elevation of the summed vector above the equatorial plane. If
                // all vectors cancel to zero, Atan2(0, 0) puts the centre at Dec 0.
                dec = Math.Atan2(z, Math.Sqrt(x * x + y * y)) * 180 / Math.PI;
                double maxSep = list.Max(r => Separation(ra, dec, r.RaDeg.Value, r.DecDeg.Value));
                // The field is 2.4 times the largest distance from the centre, i.e. the full
                // spread plus 20 percent, clamped to 0.2..180 degrees. Example: a farthest record
                // 10 degrees away gives 24 degrees; a single record has distance 0 and gets the
                // 0.2-degree minimum.
                fov = Math.Max(0.2, Math.Min(180, maxSep * 2.4));
            }
            var sb = new StringBuilder();
            // The height goes in unescaped as a CSS length, for example 100vh from Answer.
            sb.Append("<div id=\"aladin-lite-div\" style=\"width:100%;height:").Append(height).Append("\"></div>\n");
            sb.Append("<script src=\"").Append(AladinScriptUrl).Append("\" charset=\"utf-8\"></script>\n<script>\n");
            // The data is declared before A.init so that the callback can read it once the library
            // is ready.
            sb.Append("var observations = ").Append(ToJson(list)).Append(";\n");
            sb.Append("A.init.then(function () {\n");
            // The survey id goes through Json, so it appears as a quoted, escaped JavaScript
            // string. The numbers use invariant culture with up to six decimals, so the decimal
            // separator stays a dot. Doubled braces are literal braces in the format string.
            sb.AppendFormat(CultureInfo.InvariantCulture, "  var aladin = A.aladin('#aladin-lite-div', {{ survey: {0}, fov: {1:0.######}, target: '{2:0.######} {3:0.######}', cooFrame: 'equatorial' }});\n", Json(surveyId), fov, ra, dec);
            sb.Append("  var cat = A.catalog({ name: 'Beobachtungen', sourceSize: 12, color: '#ff5030', onClick: 'showTable' });\n");
            sb.Append("  aladin.addCatalog(cat);\n");
            // Each record becomes one source, and these fields appear in the table Aladin shows
            // when a source is clicked.
            sb.Append("  cat.addSources(observations.map(function (o) { return A.source(o.ra, o.dec, { Objekt: o.id, UTC: o.utc, Mag: o.mag, Station: o.obs, Klasse: o.cls }); }));\n");
            sb.Append("});\n</script>\n");
            return sb.ToString();
        }

        internal static bool HasCoordinates(ObservationRecord r)
        {
            // Null records and NaN values count as missing. The later .Value reads in AladinBlock,
            // ToJson and Separation rely on this filter having run.
            return r != null && r.RaDeg.HasValue && r.DecDeg.HasValue && !double.IsNaN(r.RaDeg.Value) && !double.IsNaN(r.DecDeg.Value);
        }

        private void Serve(object state)
        {
            var own = (HttpListener)state;
            while (own.IsListening)
            {
                HttpListenerContext context;
                try { context = own.GetContext(); }
                catch { break; }
                // A failure in one request is logged and the loop goes on with the next request.
                try { Answer(context); }
                catch (Exception ex) { RuntimeLog.Error("Kartenserver Anfrage", ex); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            List<ObservationRecord> current;
            string currentSurvey;
            // Both fields are read in one lock, so a request never mixes a new record list with an
            // old survey or the reverse.
            lock (sync) { current = records; currentSurvey = survey; }
            // Trimming the slash turns the root "/" into an empty path, which serves the sky
            // chart. It also makes "/aladin.html/" match the Aladin page.
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            string html = null;
            if (path == "/aladin.html")
                html = Page("CDS Aladin Lite", "<style>body{margin:0}</style>" + AladinBlock(current, currentSurvey, "100vh"));
            else if (path == "" || path == "/sky.html")
                html = SkyPage(current);
            // Any other path gets a small HTML page with status 404.
            byte[] data = Encoding.UTF8.GetBytes(html ?? Page("Nicht gefunden", "<p>Seite nicht gefunden.</p>"));
            context.Response.StatusCode = html == null ? 404 : 200;
            context.Response.ContentType = "text/html; charset=utf-8";
            // no-store makes every reload fetch a fresh page built from the current records.
            context.Response.Headers["Cache-Control"] = "no-store";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            // ContentLength64 has to be set before writing, and closing the output stream sends
            // the response.
            context.Response.OutputStream.Close();
        }

        /// <summary>
        /// Whole-sky chart in equirectangular projection (RA 24h left to 0h right, DEC -90..+90),
        /// drawn on a canvas by plain ES5 script so older embedded browsers can show it too.
        /// </summary>
        private static string SkyPage(List<ObservationRecord> list)
        {
            var sb = new StringBuilder();
            sb.Append("<style>body{margin:0;background:#0b1020;color:#ddd}canvas{display:block}#info{position:absolute;left:8px;top:4px;font-size:12px}</style>\n");
            sb.Append("<div id=\"info\">").Append(list.Count.ToString(CultureInfo.InvariantCulture)).Append(" Beobachtungen mit RA/DEC</div><canvas id=\"sky\"></canvas>\n<script>\n");
            sb.Append("var observations = ").Append(ToJson(list)).Append(";\n");
            // px maps RA 360 to the left margin and RA 0 to the right margin. With w = 1000 and m
            // = 30, RA 180 lands at 30 + 0.5 × 940 = 500. The height is at least 200 px, and the
            // canvas is redrawn in full on every resize.
            sb.Append(@"function draw() {
  var c = document.getElementById('sky'), w = window.innerWidth, h = Math.max(200, window.innerHeight), m = 30, g = c.getContext('2d');
  c.width = w; c.height = h; g.fillStyle = '#0b1020'; g.fillRect(0, 0, w, h);
  function px(ra) { return m + (360 - ra) / 360 * (w - 2 * m); } function py(dec) { return m + (90 - dec) / 180 * (h - 2 * m); }
  g.strokeStyle = '#2a3558'; g.fillStyle = '#8090b0'; g.font = '11px sans-serif'; var i;
  for (i = 0; i <= 24; i += 2) { g.beginPath(); g.moveTo(px(i * 15), py(90)); g.lineTo(px(i * 15), py(-90)); g.stroke(); g.fillText(i + 'h', px(i * 15) - 6, h - 10); }
  for (i = -90; i <= 90; i += 30) { g.beginPath(); g.moveTo(px(360), py(i)); g.lineTo(px(0), py(i)); g.stroke(); g.fillText(i + '\u00b0', 2, py(i) + 4); }
  for (i = 0; i < observations.length; i++) { var o = observations[i]; g.fillStyle = o.color; g.beginPath(); g.arc(px(o.ra), py(o.dec), 2.5, 0, 2 * Math.PI); g.fill(); }
}
window.onresize = draw; draw();
</script>
");
            return Page("Sternkarte", sb.ToString());
        }

        private static string ToJson(List<ObservationRecord> list)
        {
            // Coordinates are rounded to six decimals, and missing values become empty strings.
            // Magnitudes use one or two decimals, so 19.456 gives "19.46" and 20 gives "20.0".
            var rows = list.Select(r => new
            {
                ra = Math.Round(r.RaDeg.Value, 6),
                dec = Math.Round(r.DecDeg.Value, 6),
                id = r.ObjectId ?? "",
                utc = r.TimeUtc.HasValue ? r.TimeUtc.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "",
                mag = r.Magnitude.HasValue ? r.Magnitude.Value.ToString("0.0#", CultureInfo.InvariantCulture) : "",
                obs = r.ObservatoryCode ?? "",
                cls = ObjectClassInfo.Label(r.ObjectClass),
                color = HexColor(r.ObjectClass)
            });
            return Json(rows);
        }

        /// <summary>
        /// JavaScriptSerializer writes &lt;, &gt; and &amp; as \u escapes, so the text is safe inside
        /// a script element.
        /// </summary>
        private static string Json(object value)
        {
            // Without raising MaxJsonLength, Serialize would throw once the text passed the
            // serializer's default length limit, which a long record list can reach.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value);
        }

        internal static string HexColor(ObservationObjectClass cls)
        {
            var c = ObjectClassInfo.Color(cls);
            // Each channel is written as two lowercase hex digits, so R 255, G 80, B 48 gives
            // "#ff5030".
            return "#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2");
        }

        private static double Separation(double ra1, double dec1, double ra2, double dec2)
        {
            double k = Math.PI / 180;
            // This is the spherical law of cosines. Rounding can push the value slightly past ±1,
            // where Acos would return NaN, so it is clamped first.
            double cos = Math.Sin(dec1 * k) * Math.Sin(dec2 * k) + Math.Cos(dec1 * k) * Math.Cos(dec2 * k) * Math.Cos((ra1 - ra2) * k);
            return Math.Acos(Math.Max(-1, Math.Min(1, cos))) / k;
        }

        private static string Page(string title, string body)
        {
            // The title is HTML-encoded, but the body is inserted as given. The X-UA-Compatible
            // tag asks an embedded IE-based browser for its newest document mode.
            return "<!DOCTYPE html>\n<html lang=\"de\"><head><meta charset=\"utf-8\"><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"><title>" + WebUtility.HtmlEncode(title) +
                "</title></head><body style=\"font-family:Segoe UI,Arial,sans-serif\">\n" + body + "\n</body></html>";
        }
    }
}
