/*
 * Turns observation records into a single self-contained HTML page whose script plays an animated
 * RA/DEC sky chart, one observation night after another. ToHtml groups records into sorted night
 * indices, sizes the movie through a render plan, and embeds settings, nights and points as script
 * literals built by BuildNightJson, BuildPointJson and Json. In the browser, frames run through an
 * intro, a data section and an outro. The data section adds points cumulatively by night index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MpcObsFilmStudio
{
    internal static class RaDecMovieExporter
    {
        /// <summary>
        /// Every record must carry TimeUtc, RaDeg and DecDeg, because their Value is read without a
        /// check; a null source yields an empty movie with zero nights.
        /// </summary>
        public static string ToHtml(IEnumerable<ObservationRecord> source, AnalysisSettings settings, string inputFileName)
        {
            List<ObservationRecord> all = source == null ? new List<ObservationRecord>() : source.ToList();

            // A record without its own observer longitude falls back to the configured one.
            // Duplicates collapse, so each night occurs once, in ascending order.
            List<DateTime> nights = all
                .Select(x => MainForm.ObservationNightDate(x.TimeUtc.Value, x.ObserverLongitudeDeg ?? settings.ObserverLongitudeDeg))
                .Distinct().OrderBy(x => x).ToList();

            // Maps each night to its position in the sorted list; the page compares these integers
            // to decide which points are already visible.
            Dictionary<DateTime, int> nightIndex = new Dictionary<DateTime, int>();
            for (int i = 0; i < nights.Count; i++)
                nightIndex[nights[i]] = i;

            // The plan is sized from the night count; its frame split and canvas size feed the
            // slider, the canvas and the script constants below.
            MovieRenderPlan plan = MovieRenderPlan.Create(settings, nights.Count);
            StringBuilder html = new StringBuilder();

            html.AppendLine("<!doctype html>");
            html.AppendLine("<html lang=\"de\"><head><meta charset=\"utf-8\">");
            html.AppendLine("<title>RA/DEC-Film</title>");
            html.AppendLine("<style>");
            html.AppendLine("html,body{margin:0;height:100%;background:#10131a;color:#edf2ff;font-family:Segoe UI,Arial,sans-serif}");
            html.AppendLine("#bar{height:34px;display:flex;gap:10px;align-items:center;padding:0 10px;background:#e9e9e9;color:#111;border-bottom:1px solid #aaa;font-size:13px}");
            html.AppendLine("button{height:24px;border:1px solid #777;background:#f8f8f8;color:#111;font:12px Segoe UI,Arial}");
            html.AppendLine("#wrap{position:absolute;left:0;right:0;top:35px;bottom:0}canvas{width:100%;height:100%;display:block;background:#070b16}");
            html.AppendLine("</style></head><body>");
            // The slider covers frames 0 to TotalFrames-1, clamped so an empty plan still gives a
            // valid range.
            html.AppendLine("<div id=\"bar\"><button id=\"play\">Pause</button><button id=\"restart\">Neu</button><input id=\"scrub\" type=\"range\" min=\"0\" max=\"" + Math.Max(0, plan.TotalFrames - 1).ToString(CultureInfo.InvariantCulture) + "\" value=\"0\" style=\"width:220px\"><span>RA/DEC-Film</span><span id=\"info\"></span></div>");
            html.AppendLine("<div id=\"wrap\"><canvas id=\"sky\" width=\"" + plan.Width.ToString(CultureInfo.InvariantCulture) + "\" height=\"" + plan.Height.ToString(CultureInfo.InvariantCulture) + "\"></canvas></div>");
            html.AppendLine("<script>");
            // All numbers use the invariant culture, so decimals reach the script with a dot
            // regardless of the machine's locale. The file name goes inside a single-quoted
            // literal, hence the escaping.
            html.AppendLine("const movie={fps:" + plan.Fps.ToString(CultureInfo.InvariantCulture) + ",totalFrames:" + plan.TotalFrames.ToString(CultureInfo.InvariantCulture) + ",intro:" + plan.IntroFrames.ToString(CultureInfo.InvariantCulture) + ",data:" + plan.DataFrames.ToString(CultureInfo.InvariantCulture) + ",outro:" + plan.OutroFrames.ToString(CultureInfo.InvariantCulture) + ",magMin:" + settings.PointMagnitudeMin.ToString("0.###", CultureInfo.InvariantCulture) + ",magMax:" + settings.PointMagnitudeMax.ToString("0.###", CultureInfo.InvariantCulture) + ",pixelMin:" + settings.PointPixelMin.ToString("0.###", CultureInfo.InvariantCulture) + ",pixelMax:" + settings.PointPixelMax.ToString("0.###", CultureInfo.InvariantCulture) + ",equal:" + (settings.PointsEqualSize ? "true" : "false") + ",log:" + (settings.PointSizeLogarithmic ? "true" : "false") + ",classColors:" + (settings.UseObjectClassColors ? "true" : "false") + ",source:'" + Json(Path.GetFileName(inputFileName ?? "")) + "'};");
            html.AppendLine("const nights=" + BuildNightJson(nights) + ";");
            html.AppendLine("const points=" + BuildPointJson(all, settings, nightIndex) + ";");
            html.AppendLine("const canvas=document.getElementById('sky'),ctx=canvas.getContext('2d'),info=document.getElementById('info'),scrub=document.getElementById('scrub');let frame=0,playing=true,last=0;");
            // The drawing buffer follows the displayed size times the device pixel ratio, never
            // below 640x360, replacing the initial plan size once the page loads.
            html.AppendLine("function resize(){const r=canvas.getBoundingClientRect();const d=window.devicePixelRatio||1;canvas.width=Math.max(640,Math.floor(r.width*d));canvas.height=Math.max(360,Math.floor(r.height*d));draw();}window.addEventListener('resize',resize);");
            html.AppendLine("function color(cls){if(!movie.classColors)return '#1e5faa';return {nummeriert:'#2c69b0',unnummeriert:'#2e915c',ITF:'#8e5baa',Planetensatellit:'#c47626',Komet:'#ce4242',sonstige:'#646464'}[cls]||'#1e5faa';}");
            // RA runs right to left: 0h lands on the right edge and 24h on the left, e.g. 6h gives
            // l+0.75w. Dec +90 maps to the top and -90 to the bottom.
            html.AppendLine("function mapX(ra,l,w){return l+(24-ra)/24*w;}function mapY(dec,t,h){return t+(90-dec)/180*h;}");
            // Brighter (smaller) magnitudes give larger dots. With magnitudes 10..20, pixels 2..10
            // and mag 12, t is 0.8, giving 8.4 linear or about 7.25 logarithmic. Missing
            // magnitudes or equal sizing use pixelMin.
            html.AppendLine("function psize(mag){let min=movie.pixelMin,max=movie.equal?movie.pixelMin:movie.pixelMax;if(movie.equal||mag===null)return min;let t=(movie.magMax-mag)/Math.max(.000001,movie.magMax-movie.magMin);t=Math.max(0,Math.min(1,t));return movie.log&&max>min?min*Math.pow(max/min,t):min+t*(max-min);}");
            html.AppendLine("function banner(w,h){ctx.font='14px Segoe UI,Arial';ctx.fillStyle='rgba(0,0,0,.55)';ctx.fillRect(0,h-32,w,32);ctx.fillStyle='#e9f0ff';ctx.textAlign='center';ctx.fillText('Erzeugt mit MPC Obs Film Studio - www.sky-tools.example/films',w/2,h-11);}");
            html.AppendLine("function intro(w,h){ctx.fillStyle='#071021';ctx.fillRect(0,0,w,h);ctx.fillStyle='#fff';ctx.textAlign='center';ctx.font='bold 34px Segoe UI,Arial';ctx.fillText('RA/DEC-Film',w/2,h*.38);ctx.font='20px Segoe UI,Arial';ctx.fillText('Erzeugt mit MPC Obs Film Studio',w/2,h*.48);ctx.fillText('www.sky-tools.example/films',w/2,h*.56);banner(w,h);info.textContent='Vorspann | '+movie.source;}");
            html.AppendLine("function outro(w,h){ctx.fillStyle='#071021';ctx.fillRect(0,0,w,h);ctx.fillStyle='#fff';ctx.textAlign='center';ctx.font='bold 28px Segoe UI,Arial';ctx.fillText('Technische Details',w/2,h*.28);ctx.font='18px Segoe UI,Arial';ctx.fillText('Quelle: '+movie.source,w/2,h*.40);ctx.fillText('Nächte: '+nights.length+' | Punkte: '+points.length+' | fps: '+movie.fps+' | Frames: '+movie.totalFrames,w/2,h*.48);ctx.fillText('RA-Achse läuft astronomisch von rechts nach links.',w/2,h*.56);banner(w,h);info.textContent='Nachspann | '+movie.source;}");
            // The night index spreads the data frames evenly over the nights. With 3 nights and 90
            // data frames, data frame 45 gives floor(45*3/90)=1, so points from nights 0 and 1 are
            // drawn. With no nights, the index is -1 and no point passes the filter.
            html.AppendLine("function draw(){const w=canvas.width,h=canvas.height;ctx.clearRect(0,0,w,h);scrub.value=frame;if(frame<movie.intro){intro(w,h);return;}if(frame>=movie.intro+movie.data){outro(w,h);return;}const l=70,t=45,r=24,b=66,pw=w-l-r,ph=h-t-b;const dataFrame=frame-movie.intro;const ni=nights.length?Math.min(nights.length-1,Math.floor(dataFrame*nights.length/movie.data)):-1;let g=ctx.createLinearGradient(0,t,0,t+ph);g.addColorStop(0,'#111a34');g.addColorStop(1,'#04070e');ctx.fillStyle=g;ctx.fillRect(l,t,pw,ph);ctx.strokeStyle='rgba(220,226,245,.25)';ctx.lineWidth=1;ctx.font='12px Segoe UI,Arial';ctx.fillStyle='#dfe7ff';ctx.textAlign='center';for(let ra=0;ra<=24;ra+=2){let x=mapX(ra,l,pw);ctx.beginPath();ctx.moveTo(x,t);ctx.lineTo(x,t+ph);ctx.stroke();ctx.fillText(ra+'h',x,t+ph+18);}ctx.textAlign='right';for(let dec=-90;dec<=90;dec+=30){let y=mapY(dec,t,ph);ctx.beginPath();ctx.moveTo(l,y);ctx.lineTo(l+pw,y);ctx.stroke();ctx.fillText(dec+'°',l-8,y+4);}ctx.strokeStyle='#cfd8ff';ctx.strokeRect(l,t,pw,ph);for(const p of points){if(p.night>ni)continue;let x=mapX(p.ra,l,pw),y=mapY(p.dec,t,ph);ctx.fillStyle=color(p.cls);let rr=Math.max(.5,psize(p.mag)/2);ctx.beginPath();ctx.arc(x,y,rr,0,Math.PI*2);ctx.fill();}ctx.fillStyle='#fff';ctx.textAlign='left';ctx.font='bold 16px Segoe UI,Arial';ctx.fillText('Alle Stationen: RA/DEC nach Beobachtungsnacht',l,t-16);ctx.textAlign='right';ctx.font='12px Segoe UI,Arial';ctx.fillText(movie.source,w-24,t-16);ctx.textAlign='left';ctx.fillText('© Sample Author | author@sky-tools.example | www.sky-tools.example/films',l,h-44);banner(w,h);let label=nights.length? nights[ni]:'keine Nacht';info.textContent='Nacht '+(ni+1)+'/'+Math.max(1,nights.length)+' | '+label+' | Punkte: '+points.filter(p=>p.night<=ni).length+'/'+points.length+' | fps '+movie.fps+' | Quelle '+movie.source;}");
            // Frames advance only once 1000/fps milliseconds have passed since the last step, and
            // wrap to 0 after the outro. Moving the slider pauses playback so the chosen frame
            // stays visible.
            html.AppendLine("function step(ts){if(!last)last=ts;if(playing&&ts-last>=1000/movie.fps){frame=(frame+1)%movie.totalFrames;last=ts;draw();}requestAnimationFrame(step);}document.getElementById('play').onclick=function(){playing=!playing;this.textContent=playing?'Pause':'Start';};document.getElementById('restart').onclick=function(){frame=0;draw();};scrub.oninput=function(){playing=false;document.getElementById('play').textContent='Start';frame=parseInt(this.value||'0',10)||0;draw();};resize();requestAnimationFrame(step);");
            html.AppendLine("</script></body></html>");
            return html.ToString();
        }

        /// <summary>
        /// Emits a JSON array of night dates as yyyy-MM-dd strings, in the same order as the
        /// indices stored with each point.
        /// </summary>
        private static string BuildNightJson(List<DateTime> nights)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            for (int i = 0; i < nights.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(nights[i].ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('"');
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Writes one object per record. Records whose recomputed night is not found in nightIndex
        /// are skipped, and the first flag keeps the commas correct when that happens.
        /// </summary>
        private static string BuildPointJson(List<ObservationRecord> records, AnalysisSettings settings, Dictionary<DateTime, int> nightIndex)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            bool first = true;
            foreach (ObservationRecord r in records)
            {
                // The night is recomputed with the same formula and fallback used to build
                // nightIndex, so the lookup key matches.
                DateTime night = MainForm.ObservationNightDate(r.TimeUtc.Value, r.ObserverLongitudeDeg ?? settings.ObserverLongitudeDeg);
                int idx;
                if (!nightIndex.TryGetValue(night, out idx)) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append('{');
                // Degrees are divided by 15 to get hours, matching the 0..24 scale of mapX; 90
                // degrees becomes 6h.
                sb.Append("\"ra\":").Append((r.RaDeg.Value / 15.0).ToString("0.########", CultureInfo.InvariantCulture)).Append(',');
                sb.Append("\"dec\":").Append(r.DecDeg.Value.ToString("0.########", CultureInfo.InvariantCulture)).Append(',');
                sb.Append("\"night\":").Append(idx.ToString(CultureInfo.InvariantCulture)).Append(',');
                // A missing magnitude is written as null, which psize treats as the minimum dot
                // size.
                if (r.Magnitude.HasValue) sb.Append("\"mag\":").Append(r.Magnitude.Value.ToString("0.###", CultureInfo.InvariantCulture)).Append(',');
                else sb.Append("\"mag\":null,");
                // The class label must match the keys in the page's color table; unknown labels
                // fall back to the default blue.
                sb.Append("\"cls\":\"").Append(Json(ObjectClassInfo.Label(r.ObjectClass))).Append("\"}");
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Escapes backslash first so the backslashes added for quotes and line breaks are not
        /// doubled. The result fits in both single- and double-quoted script literals, and null
        /// becomes an empty string.
        /// </summary>
        private static string Json(string value)
        {
            value = value ?? "";
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"")
                .Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
    /// <summary>
    /// Holds the frame count, frame rate and pixel dimensions as plain public fields, with no
    /// validation.
    /// </summary>
    internal sealed class RaDecMovieFrameExportResult
    {
        public int FrameCount;
        public int Fps;
        public int Width;
        public int Height;
    }
}
