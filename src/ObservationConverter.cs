/*
 * Turns astrometric observation text into normalized 80-column OBS80 lines, collected in a
 * ConversionResult together with report items for rejected rows and summaries. Convert inspects
 * the first lines to choose between two paths. ADES pipe tables are mapped by header into per-row
 * dictionaries, then filtered by mode, station code and field ranges. Each surviving row is
 * formatted as OBS80 and read back through ParseObs80 as a round-trip check. OBS80 input is
 * filtered for non-optical lines and has its station code moved into columns 78-80. Each path
 * calls progress.Step once per input line, matching the count given to BeginPhase.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
namespace MpcObsFilmStudio {
/// <summary>
/// Mode matching ignores case and is done on the trimmed value; a mode found in neither set is
/// decided by the column test in LooksOptical.
/// </summary>
internal static class ObservationConverter {static readonly HashSet<string> OpticalModes=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"OPT","CCD","CMO","PHO","VID","VIS","O","P","C"}; static readonly HashSet<string> RejectedModes=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"RAD","RDR","DOP","DEL","SAT","ROV","OCC","SIM","R"};
 /// <summary>
 /// Blank lines are removed before counting, so the phase total equals the number of Step calls in
 /// either path; empty or whitespace input yields an empty result with no report items.
 /// </summary>
 public static ConversionResult Convert(string text,AnalysisSettings settings,LoadProgressDialog progress){var result=new ConversionResult(); if(string.IsNullOrWhiteSpace(text))return result; var lines=NormalizeLines(text).Where(x=>x.Trim().Length>0).ToList(); if(progress!=null)progress.BeginPhase("Konvertierung nach OBS80",lines.Count); if(LooksLikeAdes(lines))ConvertAdes(lines,result,settings,progress);else ConvertObs80(lines,result,settings,progress); return result;}
 /// <summary>
 /// The file is read twice: once only to count lines for the progress total, then streamed into
 /// ConvertObs80. Blank lines are not filtered here, so they are counted and still stepped. A
 /// missing file returns an empty result without a report entry.
 /// </summary>
 public static ConversionResult ConvertObs80File(string path,AnalysisSettings settings,LoadProgressDialog progress){var result=new ConversionResult(); if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))return result; int count=0; foreach(var _ in File.ReadLines(path,Encoding.Default))count++; if(progress!=null)progress.BeginPhase("OBS80-Datei zeilenweise einlesen",count); ConvertObs80(File.ReadLines(path,Encoding.Default),result,settings,progress);return result;}
 public static bool LooksLikeAdesText(string text){ if(string.IsNullOrWhiteSpace(text))return false; return LooksLikeAdes(NormalizeLines(text));}
 /// <summary>
 /// CRLF is replaced first so it does not become two breaks; a lone CR is then also treated as a
 /// line break.
 /// </summary>
 static IEnumerable<string> NormalizeLines(string text){ return text.Replace("\r\n","\n").Replace('\r','\n').Split('\n'); }
 /// <summary>
 /// Only the first 20 lines are inspected, skipping comment lines; a pipe, or the words permID and
 /// obsTime together, marks the text as ADES.
 /// </summary>
 static bool LooksLikeAdes(IEnumerable<string> lines){ foreach(var line in lines.Take(20)){var t=line.Trim(); if(t.StartsWith("#")||t.StartsWith("!"))continue; if(t.IndexOf("|",StringComparison.Ordinal)>=0)return true; if(t.IndexOf("permID",StringComparison.OrdinalIgnoreCase)>=0&&t.IndexOf("obsTime",StringComparison.OrdinalIgnoreCase)>=0)return true;} return false;}
 /// <summary>
 /// Lines shorter than 70 characters after trimming the end are skipped without a report. The
 /// finally block makes sure every line, skipped or not, advances the progress once; n counts only
 /// accepted lines.
 /// </summary>
 static void ConvertObs80(IEnumerable<string> lines,ConversionResult result,AnalysisSettings settings,LoadProgressDialog progress){int n=0; foreach(var original in lines){ try{ var line=original.TrimEnd(); if(line.Length<70||line.StartsWith("#")||line.StartsWith("!"))continue; if(IsNonOpticalObs80(line)){result.RejectedCount++;AddReport(result,"Verworfen",SafeSubstring(line,0,12).Trim(),"","","Nicht-optische OBS80-Zeile.");continue;} string normalized=NormalizeObs80Line(line,settings); result.Obs80Lines.Add(normalized); n++; } finally{ if(progress!=null)progress.Step(); } } AddReport(result,"OBS80","","","",string.Format(CultureInfo.InvariantCulture,"{0:n0} optische OBS80-Zeilen für die Auswertung bereitgestellt.",n)); }
 /// <summary>
 /// Space-bounded tokens anywhere in the line are matched, so a mode word at the very start or end
 /// of the line is not detected.
 /// </summary>
 static bool IsNonOpticalObs80(string line){ var u=line.ToUpperInvariant(); return u.Contains(" RAD ")||u.Contains(" RDR ")||u.Contains(" SAT ")||u.Contains(" ROV "); }
 /// <summary>
 /// Padding to 80 lets every fixed-column read succeed on short lines. Columns read: 0-11 object,
 /// 12 discovery mark, 13-14 notes, 15-31 date, 32-55 coordinates, 65-69 magnitude, 70 band. The
 /// station uses the fallback search of ExtractObs80ObservatoryCode.
 /// </summary>
 internal static ObservationRecord ParseObs80(string line){ var p=line.PadRight(80); string objectId=ObjectDesignationDecoder.NormalizeFixedObs80ObjectId(SafeSubstring(p,0,12)); string obs=ExtractObs80ObservatoryCode(line); DateTime? t=ParseObs80Date(SafeSubstring(p,15,17)); double? ra,dec; ParseRaDec(SafeSubstring(p,32,24),out ra,out dec); string band=SafeSubstring(p,70,1).Trim(); return new ObservationRecord{ObjectId=objectId,ObjectClass=ObjectClassifier.Classify(objectId),ObservatoryCode=obs,TimeUtc=t,RaDeg=ra,DecDeg=dec,Magnitude=ParseDouble(SafeSubstring(p,65,5).Trim()),Band=band,DiscoveryMark=SafeSubstring(p,12,1).Trim(),Note1=SafeSubstring(p,13,1).Trim(),Note2=SafeSubstring(p,14,1).Trim(),Obs80Line=line.Length>80?line.Substring(0,80):p,SourceFormat="OBS80"}; }
 /// <summary>
 /// Always returns exactly 80 characters: either the cut or padded line, or a 77-character body
 /// plus a 3-character station.
 /// </summary>
 static string NormalizeObs80Line(string line,AnalysisSettings settings){
  string existing=ExtractObs80ObservatoryCode(line);
  string p=line.Length>80?line.Substring(0,80):line.PadRight(80);
  string obsInPad=SafeSubstring(p,77,3).Trim();
  // A non-blank value already in columns 78-80 is kept unchanged, even if it is not a valid code.
  if(!string.IsNullOrWhiteSpace(obsInPad))return p;
  if(!string.IsNullOrWhiteSpace(existing)){
   // If the station code appears at the absolute end of the line but the fixed OBS80 field is empty,
   // move it into the standard columns 78-80 and remove the old end code to avoid duplicate stations.
   string source=line.TrimEnd();
   // The trailing code is removed only when it matches the found code. Example: a 74-character
   // line ending in "568" becomes 71 characters, is padded to 77, and gets "568" appended as
   // columns 78-80.
   if(source.Length>=3&&string.Equals(source.Substring(source.Length-3),existing,StringComparison.OrdinalIgnoreCase))source=source.Substring(0,source.Length-3).TrimEnd();
   string body=source.PadRight(77).Substring(0,77);
   return body+FitRight(existing,3);
  }
  return p;
 }
 /// <summary>
 /// Prefers three alphanumerics in columns 78-80, then the last three characters of the end-trimmed
 /// line. If neither is a code, it returns the trimmed fixed field uppercased, which may be empty
 /// or a non-code value. Null is treated as an empty line.
 /// </summary>
 internal static string ExtractObs80ObservatoryCode(string line){
  string padded=(line??"").PadRight(80);
  string fixedField=SafeSubstring(padded,77,3).Trim();
  if(IsObservatoryCode(fixedField))return fixedField.ToUpperInvariant();
  string t=(line??"").TrimEnd();
  if(t.Length>=3){
   string fallback=t.Substring(t.Length-3,3).Trim();
   if(IsObservatoryCode(fallback))return fallback.ToUpperInvariant();
  }
  return fixedField.ToUpperInvariant();
 }
 /// <summary>
 /// Requires exactly three ASCII letters or digits after trimming.
 /// </summary>
 static bool IsObservatoryCode(string value){ return !string.IsNullOrWhiteSpace(value)&&System.Text.RegularExpressions.Regex.IsMatch(value.Trim(),@"^[A-Za-z0-9]{3}$"); }
 /// <summary>
 /// The first non-comment line becomes the header for all later rows. Rejections are checked in
 /// this order: rejected mode, not optical, invalid station, then FromAdesRow. Each rejection adds
 /// one to RejectedCount and one report item. The dates and stations sets only feed the closing
 /// summary.
 /// </summary>
 static void ConvertAdes(List<string> lines,ConversionResult result,AnalysisSettings settings,LoadProgressDialog progress){ string[] header=null; int n=0; var dates=new List<DateTime>(); var stations=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Repeated header lines are skipped. Rows with fewer than min(4, header count) cells are dropped
  // silently, without a report.
  foreach(var original in lines){ try{ var line=original.Trim(); if(line.Length==0||line.StartsWith("#")||line.StartsWith("!"))continue; var parts=line.Split('|').Select(x=>x.Trim()).ToArray(); if(header==null){header=parts;continue;} if(IsRepeatedAdesHeader(header,parts))continue; if(parts.Length<Math.Min(4,header.Length))continue; var row=BuildRow(header,parts);
   // Pick takes the first of these columns present in the header, even if its cell is blank.
   string mode=Pick(row,"mode","astCat","type","obsType"); if(IsRejectedMode(mode)){result.RejectedCount++;AddReport(result,"Verworfen",PickObjectId(row),Pick(row,"obsTime","trkSub"),Pick(row,"stn","obsCode"),"ADES-Zeile ist Satellit/Radar/Rover oder nicht optisch.");continue;}
   if(!LooksOptical(row,mode)){result.RejectedCount++;AddReport(result,"Verworfen",PickObjectId(row),Pick(row,"obsTime"),Pick(row,"stn","obsCode"),"Keine optische ADES-Astrometrie erkannt.");continue;}
   string stationCode=Pick(row,"stn","obsCode","observatory","mpcCode"); if(string.IsNullOrWhiteSpace(stationCode)||!IsObservatoryCode(stationCode)){result.RejectedCount++;AddReport(result,"Verworfen",PickObjectId(row),Pick(row,"obsTime"),stationCode,"ADES-Zeile ohne gültigen MPC-Stationscode verworfen.");continue;}
   string reason;var rec=FromAdesRow(row,settings,out reason);if(rec==null){result.RejectedCount++;AddReport(result,"Verworfen",PickObjectId(row),Pick(row,"obsTime"),stationCode,reason);continue;}
   // Only the OBS80 line is kept in the result; the record's time and station are used only for
   // the summary.
   result.Obs80Lines.Add(rec.Obs80Line); if(rec.TimeUtc.HasValue)dates.Add(rec.TimeUtc.Value); if(!string.IsNullOrWhiteSpace(rec.ObservatoryCode))stations.Add(rec.ObservatoryCode.Trim().ToUpperInvariant()); n++;
  }finally{if(progress!=null)progress.Step();} }
  AddReport(result,"ADES","","","",string.Format(CultureInfo.InvariantCulture,"{0:n0} optische ADES-Zeilen nach OBS80 umgewandelt.",n));
  string period=dates.Count==0?"kein Beobachtungszeitraum erkennbar":DateText(dates.Min())+" bis "+DateText(dates.Max())+" UTC";
  // At most 12 stations are listed, alphabetically, with an ellipsis when more were seen.
  string stationText=stations.Count==0?"keine Station erkannt":stations.Count.ToString("n0",CultureInfo.InvariantCulture)+" Station(en): "+string.Join(", ",stations.OrderBy(x=>x).Take(12).ToArray())+(stations.Count>12?", ...":"");
  // RejectedCount covers every rejection in this run, because the result is created fresh in
  // Convert.
  AddReport(result,"ADES","",period,stationText,string.Format(CultureInfo.InvariantCulture,"Plausibilität nach ADES-Konvertierung: {0:n0} akzeptiert, {1:n0} verworfen, {2}, {3}.",n,result.RejectedCount,period,stationText));
  // Years outside 1800-2200 are flagged as a plausibility warning but are not rejected.
  int bad=dates.Count(x=>x.Year<1800||x.Year>2200); if(bad>0)AddReport(result,"Warnung","","","",string.Format(CultureInfo.InvariantCulture,"{0:n0} ADES-Zeitwerte liegen außerhalb 1800-2200. Bitte Quelle und ADES-Datumsformat prüfen.",bad)); }
 /// <summary>
 /// Cells are paired with headers by position. Extra cells are dropped and missing cells get no
 /// key; when a header name repeats, the later column wins.
 /// </summary>
 static Dictionary<string,string> BuildRow(string[] headers,string[] cells){var d=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);for(int i=0;i<headers.Length&&i<cells.Length;i++)d[headers[i]]=cells[i];return d;}
 /// <summary>
 /// A row counts as a repeated header when at least min(4, compared width) positions equal the
 /// header text and some cell is literally "obsTime". For example, a 3-column header needs all 3 to
 /// match.
 /// </summary>
 static bool IsRepeatedAdesHeader(string[] headers,string[] cells){ if(headers==null||cells==null||headers.Length==0||cells.Length==0)return false; int limit=Math.Min(headers.Length,cells.Length); int same=0; for(int i=0;i<limit;i++)if(string.Equals((headers[i]??"").Trim(),(cells[i]??"").Trim(),StringComparison.OrdinalIgnoreCase))same++; return same>=Math.Min(4,limit)&&cells.Any(x=>string.Equals((x??"").Trim(),"obsTime",StringComparison.OrdinalIgnoreCase)); }
 /// <summary>
 /// A blank mode is never rejected here; it is left to LooksOptical.
 /// </summary>
 static bool IsRejectedMode(string mode){if(string.IsNullOrWhiteSpace(mode))return false; return RejectedModes.Contains(mode.Trim());}
 /// <summary>
 /// Without a known optical mode, the row needs a non-blank ra or dec and a non-blank time column.
 /// </summary>
 static bool LooksOptical(Dictionary<string,string> row,string mode){if(!string.IsNullOrWhiteSpace(mode)&&OpticalModes.Contains(mode.Trim()))return true; if(HasAny(row,"ra","dec"))return HasAny(row,"obsTime","obsTimeUTC","time"); return false;}
 /// <summary>
 /// Returns null and sets the reason on the first failed check; the order is object id, id length,
 /// time, RA and then declination.
 /// </summary>
 static ObservationRecord FromAdesRow(Dictionary<string,string> row,AnalysisSettings settings,out string rejectionReason){
  rejectionReason="";
  string permId=Pick(row,"permID","permId","number");
  string provId=Pick(row,"provID","provId","desig");
  string trk=Pick(row,"trkSub","trackletID","trackletId");
  string objectId=ObjectDesignationDecoder.PackAdesObjectId(permId,provId,trk);
  if(string.IsNullOrWhiteSpace(objectId)){rejectionReason="ADES-Zeile ohne verwertbare Objektbezeichnung verworfen.";return null;}
  // OBS80 reserves 12 columns for the object; longer ids would be truncated by FitRight and could
  // merge different objects.
  if(objectId.Trim().Length>12){rejectionReason="ADES-Objektbezeichnung ist länger als das 12-stellige OBS80-Objektfeld und kann nicht sicher gepackt werden.";return null;}
  string stn=Pick(row,"stn","obsCode","observatory","mpcCode");
  string obsTime=Pick(row,"obsTime","obsTimeUTC","time");
  DateTime dt; DateTime? time=null;
  // A time without an offset is taken as UTC, and one with an offset is converted to UTC.
  if(DateTime.TryParse(obsTime,CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal|System.Globalization.DateTimeStyles.AdjustToUniversal,out dt))time=dt;
  // ParseDouble also accepts a comma as the decimal separator.
  double? ra=ParseDouble(Pick(row,"ra","RA")),dec=ParseDouble(Pick(row,"dec","Dec","DEC"));
  if(!time.HasValue){rejectionReason="ADES-Zeile mit fehlendem oder ungültigem Beobachtungszeitpunkt verworfen.";return null;}
  // RA must lie in [0, 360) degrees; declination below must lie in [-90, 90].
  if(!ra.HasValue||double.IsNaN(ra.Value)||double.IsInfinity(ra.Value)||ra.Value<0||ra.Value>=360){rejectionReason="ADES-Zeile mit fehlender oder ungültiger Rektaszension verworfen.";return null;}
  if(!dec.HasValue||double.IsNaN(dec.Value)||double.IsInfinity(dec.Value)||dec.Value<-90||dec.Value>90){rejectionReason="ADES-Zeile mit fehlender oder ungültiger Deklination verworfen.";return null;}
  string mag=Pick(row,"mag","magpsf","photMag"); string band=Pick(row,"band","photBand");
  string line=FormatObs80(objectId,time,ra,dec,mag,band,stn);
  var parsed=ParseObs80(line);
  // The formatted line is read back, and it is rejected if time, coordinates or station cannot be
  // recovered from fixed columns.
  if(!parsed.TimeUtc.HasValue||!parsed.RaDeg.HasValue||!parsed.DecDeg.HasValue||string.IsNullOrWhiteSpace(parsed.ObservatoryCode)||line.Length!=80){rejectionReason="ADES-Zeile konnte nicht als gültiger 80-stelliger OBS80-Datensatz wieder eingelesen werden.";return null;}
  // Time, coordinates and station come from the ADES values rather than the rounded values read
  // back; the remaining fields come from the parsed line.
  return new ObservationRecord{ObjectId=parsed.ObjectId,ObjectClass=parsed.ObjectClass,ObservatoryCode=stn,TimeUtc=time,RaDeg=ra,DecDeg=dec,Magnitude=parsed.Magnitude,Band=parsed.Band,DiscoveryMark=parsed.DiscoveryMark,Note1=parsed.Note1,Note2=parsed.Note2,Obs80Line=line,SourceFormat="ADES"};
 }
 /// <summary>
 /// Used only to label report items; the priority is permanent id, then provisional id, then
 /// tracklet.
 /// </summary>
 static string PickObjectId(Dictionary<string,string> row){
  string permId=Pick(row,"permID","permId","number");
  string provId=Pick(row,"provID","provId","desig");
  string trk=Pick(row,"trkSub","trackletID","trackletId");
  if(!string.IsNullOrWhiteSpace(permId))return permId;
  if(!string.IsNullOrWhiteSpace(provId))return provId;
  return trk;
 }
 /// <summary>
 /// Layout: 12-character id, two blanks, note "C", 16-character date, blank, 24-character
 /// coordinate block padded with ten blanks, magnitude, then the station right-aligned into columns
 /// 78-80. The result is always exactly 80 characters, cut or padded. A packed number or a numbered
 /// comet such as "0002P" starts in column 1; other ids end in column 12.
 /// </summary>
 static string FormatObs80(string objectId,DateTime? time,double? raDeg,double? decDeg,string mag,string band,string stn){int number;string id=(ObjectDesignationDecoder.TryPackedPermanentNumberDesignation(objectId,out number)||System.Text.RegularExpressions.Regex.IsMatch((objectId??"").Trim(),@"^\d{4}[CPDX]$"))&&(objectId??"").Trim().Length==5?objectId.Trim().PadRight(12):FitRight(objectId,12);string date=time.HasValue?FormatMpcDate(time.Value):"     00 00.00000";string coord=FormatCoord(raDeg,decDeg);string magText=FormatMag(mag,band);string line=id+"  C"+date+" "+coord+"          "+magText;line=line.PadRight(77)+FitRight(stn,3);return line.Length<=80?line.PadRight(80):line.Substring(0,80);}
 /// <summary>
 /// The day carries the time of day as a fraction. For example, 18:00:00 on day 5 gives 5.75,
 /// written as "05.75000".
 /// </summary>
 static string FormatMpcDate(DateTime dt){double day=dt.Day+(dt.Hour+(dt.Minute+(dt.Second+dt.Millisecond/1000.0)/60.0)/60.0)/24.0;return string.Format(CultureInfo.InvariantCulture,"{0:0000} {1:00} {2:00.00000}",dt.Year,dt.Month,day);}
 /// <summary>
 /// RA is converted to seconds of time and rounded to 0.01 s, wrapping 86400 to 0. Declination is
 /// rounded to 0.1 arcsec, with the sign taken from the unrounded value. Example: 180.0 and -12.5
 /// give "12 00 00.00 -12 30 00.0". A missing value gives 20 blanks.
 /// </summary>
 static string FormatCoord(double? raDeg,double? decDeg){if(!raDeg.HasValue||!decDeg.HasValue)return "                    ";double rs=Math.Round((raDeg.Value/15.0)*3600.0,2,MidpointRounding.AwayFromZero);if(rs>=86400)rs=0;double h=Math.Floor(rs/3600);rs-=h*3600;double m=Math.Floor(rs/60);double s=rs-m*60;string sign=decDeg.Value<0?"-":"+";double ds=Math.Round(Math.Abs(decDeg.Value)*3600.0,1,MidpointRounding.AwayFromZero);double d=Math.Floor(ds/3600);ds-=d*3600;double dm=Math.Floor(ds/60);double dsec=ds-dm*60;return string.Format(CultureInfo.InvariantCulture,"{0:00} {1:00} {2:00.00} {3}{4:00} {5:00} {6:00.0}",h,m,s,sign,d,dm,dsec);}
 /// <summary>
 /// An unparseable magnitude gives 5 blanks. The band is its first character, defaulting to V.
 /// Example: mag "18,37" with no band gives "18.4 V".
 /// </summary>
 static string FormatMag(string mag,string band){double v; if(!double.TryParse((mag??"").Replace(',','.'),System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out v))return "     "; string b=string.IsNullOrWhiteSpace(band)?"V":band.Trim().Substring(0,1); return string.Format(CultureInfo.InvariantCulture,"{0,4:0.0} {1}",v,b);}
 /// <summary>
 /// Expects year, month and a fractional day. The day's whole part is clamped to at least 1, and
 /// the fraction is added as time. Example: day 5.75 gives day 5 at 18:00 UTC. Impossible dates
 /// return null through the catch.
 /// </summary>
 static DateTime? ParseObs80Date(string text){var parts=text.Trim().Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);if(parts.Length<3)return null; int y,m;double day;if(!int.TryParse(parts[0],out y)||!int.TryParse(parts[1],out m)||!double.TryParse(parts[2],System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out day))return null;int dd=Math.Max(1,(int)Math.Floor(day));double frac=day-Math.Floor(day);try{return new DateTime(y,m,dd,0,0,0,DateTimeKind.Utc).AddDays(frac);}catch{return null;}}
 /// <summary>
 /// The regex handles a sign written directly after the RA seconds. Otherwise the text is split on
 /// spaces, expecting six tokens with the sign on the fourth. RA hours are multiplied by 15, and
 /// the sign applies to the whole declination. Example: "12 00 00.00 -12 30 00.0" gives 180.0 and
 /// -12.5.
 /// </summary>
 static void ParseRaDec(string text,out double? raDeg,out double? decDeg){raDeg=null;decDeg=null;var m=System.Text.RegularExpressions.Regex.Match(text??"",@"^\s*(?<rh>\d+(?:\.\d+)?)\s+(?<rm>\d+(?:\.\d+)?)\s+(?<rs>\d+(?:\.\d+)?)(?<sign>[+-])(?<dd>\d+(?:\.\d+)?)\s+(?<dm>\d+(?:\.\d+)?)\s+(?<ds>\d+(?:\.\d+)?)"); if(m.Success){double rh,rm,rs,dd,dm,ds;if(!double.TryParse(m.Groups["rh"].Value,System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out rh))return;if(!double.TryParse(m.Groups["rm"].Value,System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out rm))return;if(!double.TryParse(m.Groups["rs"].Value,System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out rs))return;if(!double.TryParse(m.Groups["dd"].Value,System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out dd))return;if(!double.TryParse(m.Groups["dm"].Value,System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out dm))return;if(!double.TryParse(m.Groups["ds"].Value,System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out ds))return;double sign=m.Groups["sign"].Value=="-"?-1:1;raDeg=(rh+rm/60.0+rs/3600.0)*15.0;decDeg=sign*(dd+dm/60.0+ds/3600.0);return;} var parts=text.Trim().Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries); if(parts.Length<6)return; double h2,m2,s2;if(!double.TryParse(parts[0],System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out h2))return;if(!double.TryParse(parts[1],System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out m2))return;if(!double.TryParse(parts[2],System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out s2))return;double sg=parts[3].StartsWith("-")?-1:1;double dd2,dm2,ds2;if(!double.TryParse(parts[3].TrimStart('+','-'),System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out dd2))return;if(!double.TryParse(parts[4],System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out dm2))return;if(!double.TryParse(parts[5],System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out ds2))return;raDeg=(h2+m2/60.0+s2/3600.0)*15.0;decDeg=sg*(dd2+dm2/60.0+ds2/3600.0);}
 internal static double? ParseDouble(string text){double v;if(double.TryParse((text??"").Replace(',','.'),System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out v))return v;return null;}
 /// <summary>
 /// The first name present as a key wins even when its value is blank; returns "" when none is
 /// present.
 /// </summary>
 static string Pick(Dictionary<string,string> row,params string[] names){foreach(var n in names){string v;if(row.TryGetValue(n,out v))return v;}return "";}
 /// <summary>
 /// A key only counts when its value is non-blank.
 /// </summary>
 static bool HasAny(Dictionary<string,string> row,params string[] names){return names.Any(name=>row.ContainsKey(name)&&!string.IsNullOrWhiteSpace(row[name]));}
 /// <summary>
 /// Clamps the length to the end of the text, and returns "" when start lies at or past the end.
 /// </summary>
 static string SafeSubstring(string text,int start,int length){if(string.IsNullOrEmpty(text)||start>=text.Length)return "";if(start+length>text.Length)length=text.Length-start;return text.Substring(start,length);}
 /// <summary>
 /// Trims, keeps the leftmost width characters, then right-aligns. Example: "ABCD" with width 3
 /// gives "ABC", and "G9" gives " G9".
 /// </summary>
 static string FitRight(string text,int width){text=(text??"").Trim(); if(text.Length>width)text=text.Substring(0,width);return text.PadLeft(width);}
 static string DateText(DateTime? dt){return dt.HasValue?dt.Value.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture):"";}
 /// <summary>
 /// Null fields are stored as empty strings.
 /// </summary>
 static void AddReport(ConversionResult result,string kind,string obj,string date,string code,string msg){result.Report.Add(new ReportItem{Kind=kind,ObjectId=obj??"",DateText=date??"",ObservatoryCode=code??"",Message=msg??""});}
 }
}
