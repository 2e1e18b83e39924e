/*
 * Holds plain data with no behaviour: two result bundles of records, report entries and a rejected
 * count, a report entry, and one observation row. The lists are created with each object, so they
 * are never null on a fresh instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MpcObsFilmStudio {
    /// <summary>
    /// Differs from AnalysisResult only by also carrying the Obs80Lines list of text lines.
    /// </summary>
    internal sealed class ConversionResult {
        public List<ObservationRecord> Records = new List<ObservationRecord>();
        public List<string> Obs80Lines = new List<string>();
        public List<ReportItem> Report = new List<ReportItem>();
        /// <summary>
        /// Starts at 0 and is only a count; nothing here ties it to the lists.
        /// </summary>
        public int RejectedCount;
    }

    internal sealed class ReportItem {
        public string Kind;
        public string ObjectId;
        public string DateText;
        public string ObservatoryCode;
        public string Message;
    }

    /// <summary>
    /// One observation plus values derived for it; nullable fields stay null until set, so an
    /// absent time, position or magnitude is distinguishable from zero.
    /// </summary>
    internal sealed class ObservationRecord {
        public string ObjectId;
        public ObservationObjectClass ObjectClass;
        public DateTime? TimeUtc;
        public double? RaDeg;
        public double? DecDeg;
        public double? Magnitude;
        public string Band;
        public string DiscoveryMark;
        public string Note1;
        public string Note2;
        public string ObservatoryCode;
        public string ObservatoryName;
        public double? ObserverLatitudeDeg;
        public double? ObserverLongitudeDeg;
        public string Obs80Line;
        public string SourceFormat;
        public int FrameIndex;
        public double FrameTimeSeconds;
        public double? SunRaDeg;
        public double? SunDecDeg;
        public double? MoonRaDeg;
        public double? MoonDecDeg;
        public double? SunElongationDeg;
        public double? OppositionElongationDeg;
        public double? MoonElongationDeg;
        public double? MoonIlluminationPercent;
        public double? SunAzDeg;
        public double? SunAltDeg;
        public double? MoonAzDeg;
        public double? MoonAltDeg;
        public double? ObjectAzDeg;
        public double? ObjectAltDeg;
        public DateTime? WamoSubmissionUtc;
        public double? WamoDeltaHours;
        public string Note;
        public bool StationCodeWarning;
        public bool StrikeObservation;
        public bool BlinkNote;
        /// <summary>
        /// Starts as the system window colour, so a record that nobody colours shows like a normal
        /// row.
        /// </summary>
        public Color RowBackColor = SystemColors.Window;
    }

    internal sealed class AnalysisResult {
        public List<ObservationRecord> Records = new List<ObservationRecord>();
        public List<ReportItem> Report = new List<ReportItem>();
        /// <summary>
        /// Starts at 0, like the count in ConversionResult.
        /// </summary>
        public int RejectedCount;
    }
}
