/*
 * Turns text polar tables into a sorted list of angle-of-attack rows and builds smoothed animation
 * curves from keyframes. ParsePolarData rebuilds _polarData from scratch on each call. It skips
 * header lines and reads each row by configurable column indexes. It adds end rows at ±90 degrees,
 * sorts by angle, keeps only whole-degree angles and passes the list to GenerateCurves. MakeSmooth
 * is static and independent: it copies a curve and sets each key's tangents to the slopes of its
 * neighbouring segments.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PELLANOR.Aerodynamics.Airfoils
{
    /// <summary>
    /// Defines the shape of the airfoil.
    /// </summary>
    [CreateAssetMenu(fileName = "AirfoilProfile", menuName = "PELLANOR/Aerodynamics/AirfoilProfile", order = 1)]
    public class AirfoilProfile : ScriptableObject
    {
        /// <summary>
        /// One parsed polar row: an angle of attack with its lift, drag and moment coefficients.
        /// </summary>
        [System.Serializable]
        public class PolarItem
        {
            public float aoa;
            public float cl;
            public float cd;
            public float cm;

            public PolarItem()
            {
            }

            public PolarItem(float aoa, float cl, float cd, float cm)
            {
                this.aoa = aoa;
                this.cl = cl;
                this.cd = cd;
                this.cm = cm;
            }
        }

        /// <summary>
        /// Raw simulation output for the airfoil shape.
        /// </summary>
        [TextArea(3, 8)]
        [Tooltip("    Raw simulation output for the airfoil shape.")]
        public string polarString = "";

        /// <summary>
        /// Lift curve.
        /// </summary>
        [Tooltip("    Lift curve.")]
        public AnimationCurve clCurve;

        /// <summary>
        /// Drag curve.
        /// </summary>
        [Tooltip("    Drag curve.")]
        public AnimationCurve cdCurve;

        /// <summary>
        /// Moment curve.
        /// </summary>
        [Tooltip("    Moment curve.")]
        public AnimationCurve cmCurve;

        /// <summary>
        /// Coefficient of lift for this profile.
        /// </summary>
        [Tooltip("    Coefficient of lift for this profile.")]
        public float clCoefficient = 1f;

        /// <summary>
        /// Coefficient of drag for this profile.
        /// </summary>
        [Tooltip("    Coefficient of drag for this profile.")]
        public float cdCoefficient = 1f;

        /// <summary>
        /// Moment coefficient for this profile.
        /// </summary>
        [Tooltip("    Moment coefficient for this profile.")]
        public float cmCoefficient = 1f;

        /// <summary>
        /// Number of lines in polar string before the data starts.
        /// 12 for XFOIL.
        /// </summary>
        [Tooltip("    Number of lines in polar string before the data starts.\r\n    12 for XFOIL.")]
        public int headerLines;

        /// <summary>
        /// Column positions count tokens in a row after runs of whitespace collapse to single
        /// separators, so index 0 is the first value on the line.
        /// </summary>
        [Tooltip("    Angle of attack column index.")]
        public int aoaIndex;

        [Tooltip("    Coefficient of lift column index.")]
        public int clIndex = 1;

        [Tooltip("    Coefficient of drag column index.")]
        public int cdIndex = 2;

        [Tooltip("    Moment coefficient column index.")]
        public int cmIndex = 4;

        /// <summary>
        /// Replaced, not appended to, by each ParsePolarData call.
        /// </summary>
        private List<PolarItem> _polarData = new List<PolarItem>();

        /// <summary>
        /// Imports polar data from XFOIL.
        /// </summary>
        public bool ParsePolarData(string @string)
        {
            // A new list is created first, so rows from an earlier import never mix with this one.
            _polarData = new List<PolarItem>();
            // Splitting on all three line-ending styles lets text pasted from Windows, old Mac or
            // Unix sources parse the same way.
            string[] lines = Regex.Split(@string, "\r\n|\r|\n");
            // Fixed end rows at -90 and +90 degrees, with zero lift and moment and a drag of 1,
            // give the table values at both extremes beyond the imported range.
            _polarData.Add(new PolarItem(-90, 0, 1, 0));
            // If headerLines is at least the line count, no data rows are read and only the two
            // end rows remain.
            for (int i = headerLines; i < lines.Length; i++)
            {
                // Trimming and collapsing repeated whitespace lets fixed-width columns split on
                // single spaces; the loop below then drops any empty tokens still left, such as
                // those from tabs.
                string line = Regex.Replace(lines[i].Trim(), "\\s{2,}", " ");
                List<string> values = line.Split(' ').ToList();
                for (int j = values.Count - 1; j >= 0; j--)
                {
                    if (string.IsNullOrWhiteSpace(values[j]))
                    {
                        values.RemoveAt(j);
                    }
                }
                // Rows too short for the largest configured index are skipped. With the defaults
                // 0, 1, 2 and 4, a row needs at least five tokens.
                if (values.Count <= new[] { aoaIndex, clIndex, cdIndex, cmIndex }.Max())
                    continue;
                // A token that fails to parse leaves its value at 0 instead of skipping the row,
                // and the invariant culture keeps '.' as the decimal point.
                float.TryParse(values[aoaIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out var aoa);
                float.TryParse(values[clIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out var cl);
                float.TryParse(values[cdIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out var cd);
                float.TryParse(values[cmIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out var cm);
                _polarData.Add(new PolarItem(aoa, cl, cd, cm));
            }

            _polarData.Add(new PolarItem(90, 0, 1, 0));
            // Sorting puts the two end rows at the ends, as long as the imported angles stay
            // within ±90.
            _polarData = (from p in _polarData orderby p.aoa select p).ToList();
            for (int j = _polarData.Count - 1; j >= 0; j--)
            {
                // Only angles within 0.0001 of a whole degree survive. 2.5 gives a remainder of
                // 0.5 and is removed, while 3.0 is kept. Duplicate angles are not merged.
                if (Mathf.Abs(_polarData[j].aoa % 1) > 0.0001f)
                {
                    _polarData.RemoveAt(j);
                }
            }
            // The method returns true whether or not any data rows were parsed.
            GenerateCurves(_polarData);
            return true;
        }

        private void GenerateCurves(List<PolarItem> items)
        {
            // Only logs a warning that curve generation is an Editor-only function.
            Debug.LogWarning("GenerateCurves is an Editor-only function");
        }

        private Vector2 KeyToV2(Keyframe key)
        {
            return new Vector2(key.time, key.value);
        }

        private Keyframe V2ToKey(Vector2 v)
        {
            return new Keyframe(v.x, v.y);
        }

        /// <summary>
        /// Example: with keys (0,0), (2,4) and (3,4), the middle key gets an in tangent of 4/2 = 2
        /// and an out tangent of 0/1 = 0.
        /// </summary>
        public static AnimationCurve MakeSmooth(AnimationCurve inCurve)
        {
            var smoothCurve = new AnimationCurve();
            for (int i = 0; i < inCurve.keys.Length; i++)
            {
                float it = 0;
                float ot = 0;
                bool first = false;
                bool last = false;
                // The first key's in tangent and the last key's out tangent stay 0. A single-key
                // curve gets both set to 0.
                if (i == 0)
                {
                    it = 0;
                    first = true;
                }

                if (i == inCurve.keys.Length - 1)
                {
                    ot = 0;
                    last = true;
                }

                // The in tangent is the slope of the straight segment from the previous key to
                // this one.
                if (!first)
                {
                    Vector2 keyC = new Vector2();
                    keyC.x = inCurve.keys[i - 1].time;
                    keyC.y = inCurve.keys[i - 1].value;
                    Vector2 keyN = new Vector2();
                    keyN.x = inCurve.keys[i].time;
                    keyN.y = inCurve.keys[i].value;
                    Vector2 d = keyN - keyC;
                    it = d.y / d.x;
                }

                // The out tangent is the slope of the straight segment from this key to the next
                // one.
                if (!last)
                {
                    Vector2 keyC = new Vector2();
                    keyC.x = inCurve.keys[i].time;
                    keyC.y = inCurve.keys[i].value;
                    Vector2 keyN = new Vector2();
                    keyN.x = inCurve.keys[i + 1].time;
                    keyN.y = inCurve.keys[i + 1].value;
                    Vector2 d = keyN - keyC;
                    ot = d.y / d.x;
                }

                // Copying the whole key keeps its time, value and other settings; only the two
                // tangents are replaced.
                Keyframe key = inCurve[i];
                key.inTangent = it;
                key.outTangent = ot;
                smoothCurve.AddKey(key);
            }

            return smoothCurve;
        }
    }
}
