/*
 * Turns a subtitle string with brace commands into an HTML fragment and drops it into a template.
 * Spaces and the \N and \D escapes are replaced first, then {\r1}base{\r2}reading{\r0} triples
 * become ruby markup. The text is then split into plain runs and brace commands and regrouped into
 * segments so italic and colour commands become balanced <i> and <font> tags. Finally the fragment
 * and the layout values are substituted into the template placeholders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UDTalk
{
    class OxkConverter
    {
        class Range
        {
            public const int NotFound = -1;

            public int location;
            public int length;

            public static Range makeRange(int location, int length)
            {
                Range range = new Range();

                range.location = location;
                range.length = length;

                return range;
            }

            /// <summary>
            /// Searches from range.location to the end of source and returns the hit's position
            /// with the target's length, or NotFound.
            /// </summary>
            public static Range rangeOf(String source, String target, Range range)
            {
                int i = source.IndexOf(target, range.location);
                if (i >= 0) return makeRange(i, target.Count());
                return makeRange(NotFound, 0);
            }

            /// <summary>
            /// Replaces range.length characters at range.location with target; "abcdef" with
            /// location 1, length 3 and "X" gives "aXef".
            /// </summary>
            public static String replaceRange(String source, Range range, String target)
            {
                String start = source.Substring(0, range.location);
                String end = source.Substring(range.location + range.length);
                return start + target + end;
            }
        }

        public static String makeHTML(String data, String arrangement, String alignment, String fontSize, String width, String html = "{$subtitle}")
        {
            String subtitle = data;
            subtitle = subtitle.Replace(" ", "&nbsp");
            subtitle = subtitle.Replace("\\N", "<br />");
            subtitle = subtitle.Replace("\\D", "ー");

            Range searchRange = Range.makeRange(0, subtitle.Count());
            // Example: "{\r1}漢字{\r2}かんじ{\r0}" becomes "<ruby><rb>漢字</rb><rt>かんじ</rt></ruby>"; each
            // pass needs {\r2} after its {\r1} and {\r0} after that.
            while (true)
            {
                Range r1 = Range.rangeOf(subtitle, "{\\r1}", searchRange);
                if (r1.location == Range.NotFound) break;
                searchRange.location = r1.location + r1.length;
                searchRange.length = subtitle.Count() - searchRange.location;
                Range r2 = Range.rangeOf(subtitle, "{\\r2}", searchRange);
                // The search position already lies past this {\r1}, so continue moves to the next
                // {\r1}; the loop ends once none is left.
                if (r2.location == Range.NotFound) continue;
                searchRange.location = r2.location + r2.length;
                searchRange.length = subtitle.Count() - searchRange.location;
                Range r0 = Range.rangeOf(subtitle, "{\\r0}", searchRange);
                if (r0.location == Range.NotFound) continue;
                
                int index1 = r1.location + r1.length;
                String r1body = subtitle.Substring(index1, r2.location - index1);
                int index2 = r2.location + r2.length;
                String r2body = subtitle.Substring(index2, r0.location - index2);

                String replacement = String.Format("<ruby><rb>{0}</rb><rt>{1}</rt></ruby>", r1body, r2body);
                subtitle = Range.replaceRange(subtitle, Range.makeRange(r1.location, r0.location - r1.location + r0.length), replacement);

                // Searching resumes right after the inserted markup, so it is never rescanned and
                // a following triple is still found.
                searchRange.location = r1.location + replacement.Count();
                searchRange.length = subtitle.Count() - searchRange.location;
            }

            // Splits into alternating plain runs and commands, a command being the shortest {...}
            // on one line; "a{\i1}b{\i0}c" yields a, {\i1}, b, {\i0}, c, with empty runs skipped.
            var r = new Regex(@"\{.+?\}", RegexOptions.Multiline);
            var ms = r.Matches(subtitle);
            var stringList = new List<string>();
            int lastIndex = 0;
            foreach (Match m in ms)
            {
                var index = Range.makeRange(m.Index, m.Value.Count());
                if (index.location - lastIndex > 0)
                {
                    var str = subtitle.Substring(lastIndex, index.location - lastIndex);
                    stringList.Add(str);
                }
                var cmd = subtitle.Substring(index.location, index.length);
                stringList.Add(cmd);

                lastIndex = index.location + index.length;
            }
            if (subtitle.Count() - lastIndex > 0)
            {
                var str = subtitle.Substring(lastIndex, subtitle.Count() - lastIndex);
                stringList.Add(str);
            }

            // With a single token there is nothing to pair, so it passes through unchanged.
            if (stringList.Count() > 1)
            {
                // stack holds output segments in order; builder is the segment plain text is
                // appended to, or null when the next text must open a new one.
                var stack = new List<StringBuilder>();
                StringBuilder builder = null;
                foreach (String s in stringList)
                {
                    // An italic start always opens a fresh segment beginning with <i>, so each
                    // italic run owns one segment.
                    if (s.StartsWith("{\\i1"))
                    {
                        if (builder != null)
                        {
                            builder = new StringBuilder();
                            stack.Add(builder);
                        }
                        if (builder == null)
                        {
                            builder = new StringBuilder();
                            stack.Add(builder);
                        }
                        builder.Append("<i>");
                    }
                    else if (s.StartsWith("{\\i0"))
                    {
                        if (builder != null)
                        {
                            builder.Append("</i>");
                            builder = new StringBuilder();
                            stack.Add(builder);
                        }
                    }
                    else if (s.StartsWith("{\\c"))
                    {
                        // A colour arriving right after an italic start goes before that <i>
                        // segment so the font tag opens outside the italic, and builder keeps
                        // collecting into the <i> segment; otherwise the colour gets its own
                        // segment and the next text starts a new one.
                        if (stack.Count() > 0 && stack.Last().ToString().Equals("<i>"))
                        {
                            stack.Insert(stack.Count() - 1, new StringBuilder(s));
                        }
                        else
                        {
                            stack.Add(new StringBuilder(s));
                            builder = null;
                        }
                    }
                    else
                    {
                        if (builder == null)
                        {
                            builder = new StringBuilder();
                            stack.Add(builder);
                        }
                        builder.Append(s);
                    }
                }

                // Closes italics left open by a missing {\i0} or cut off by a later colour
                // segment, so every <i> segment ends in </i>.
                foreach (StringBuilder b in stack)
                {
                    if (b.ToString().StartsWith("<i>") && !b.ToString().EndsWith("</i>"))
                    {
                        b.Append("</i>");
                    }
                }

                var result = new StringBuilder();
                string lastCommand = null;
                foreach (StringBuilder b in stack)
                {
                    var s = b.ToString();
                    if (s.StartsWith("{\\c"))
                    {
                        // The colour is the six characters from offset 7 of the command, copied as
                        // they are; a shorter command makes Substring throw.
                        var hex = s.Substring(7, 6);
                        string fontTag;
                        // Colours never nest: each later colour closes the previous <font> before
                        // opening its own, and one final </font> closes the last.
                        if (lastCommand != null)
                        {
                            fontTag = String.Format("</font><font color=\"#{0}\">", hex);
                        }
                        else
                        {
                            fontTag = String.Format("<font color=\"#{0}\">", hex);
                        }
                        result.Append(fontTag);
                        lastCommand = s;
                    }
                    else
                    {
                        result.Append(s);
                    }
                }
                if (lastCommand != null)
                {
                    result.Append("</font>");
                }
                subtitle = result.ToString();
            }
            else if (stringList.Count() > 0)
            {
                subtitle = stringList[0];
            }

            // The default template is just {$subtitle}, so the fragment itself is returned;
            // placeholders absent from the template are left alone.
            html = html.Replace("{$fontSize}", fontSize);
            html = html.Replace("{$subtitle}", subtitle);
            html = html.Replace("{$width}", width);

            html = html.Replace("{$arrangement}", arrangement);
            html = html.Replace("{$alignment}", alignment);

            return html;
        }
    }
}
