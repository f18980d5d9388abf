/*
 * Downloads a CSS-like stylesheet and turns its '#id' rules into property setters for named
 * elements on a canvas. LoadStylesheet starts an asynchronous download, and Style_Downloaded
 * parses the text into rules and then raises StyleLoaded, passing the original download arguments.
 * StyleLoaded is raised even when the download failed or was cancelled, and in that case the
 * earlier rules are kept. ApplyToCanvas reads whatever rules are stored, so calling it before
 * StyleLoaded finds no rules or the previous sheet. Only selectors starting with '#' are kept, and
 * only a fixed set of property names become setters.
 */
using System;
using System.Text.RegularExpressions;
using System.Net;
using System.Windows.Media;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Browser;

namespace CALRIBEX.Player
{
    public class CSS
    {
        /// <summary>
        /// Handlers should check Error and Cancelled on the arguments, because the event also fires
        /// for failed or cancelled downloads.
        /// </summary>
        public event DownloadStringCompletedEventHandler StyleLoaded;

        /// <summary>
        /// Parsed rules in stylesheet order, rebuilt on each successful download and read by
        /// ApplyToCanvas.
        /// </summary>
        private List<Rule> _Rules;
        

        /// <summary>
        /// Holds one rule: the element name and one setter slot per declaration, indexed like the
        /// declarations, so unrecognised declarations leave null slots.
        /// </summary>
        private class Rule
        {
            string _Name;
            Setter[] _Setters;

            public string Name { get { return _Name; } }
            public Setter[] Setters { get { return _Setters; } }
            
            public Rule(string name, int setterLength)
            {
                _Name = name;
                _Setters = new Setter[setterLength];
            }
        }

        public CSS()
        {
            _Rules = new List<Rule>();
        }




        public void LoadStylesheet(string cssUrl)
        {
            WebClient webClient = new WebClient();
            webClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(Style_Downloaded);
            // Each call makes its own WebClient, so overlapping loads each raise StyleLoaded, and
            // the last successful one to finish decides the rules.
            webClient.DownloadStringAsync(new Uri(cssUrl));
        }

        void Style_Downloaded(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Error == null && !e.Cancelled)
            {
                // The rules are cleared only on success, so a failed load leaves the previously
                // parsed rules in place.
                _Rules.Clear();

                string cssString = e.Result;

                #region -- parse CSS into selectors --

                // Splitting on '}' gives one chunk per rule, e.g. "#a{left:5px}" becomes
                // "#a{left:5px" and a trailing empty chunk, which is skipped after trimming.
                foreach (var ruleString in cssString.Split('}'))
                {
                    string rule = ruleString;
                    
                    // Remove comments using regex:
                    const string match = @"\/\*.*?(?=\*\/)\*\/";
                    rule = Regex.Replace(rule, match, "", RegexOptions.Singleline);                    
                    rule = rule.Trim();

                    // Only process if we have a style:
                    if (!string.IsNullOrEmpty(rule) && rule.StartsWith("#"))
                    {
                        // Parse the style
                        var style = rule.Substring(1, (rule.IndexOf('{') - 1)).Trim();
                        // The selector is the text between '#' and '{', e.g. "#title { top:3 }"
                        // gives "title", and everything after '{' is the declaration list.
                        var declarations = rule.Substring(rule.IndexOf('{') + 1).Trim();
                        // RemoveEmptyEntries drops the empty piece after a trailing ';', so
                        // "left:5px;top:3px;" yields exactly two declarations.
                        var declaration = declarations.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                        var newRule = new Rule(style, declaration.Length);


                        for (int i = 0; i < declaration.Length; i++)
                        {
                            string dec = declaration[i];
                            string[] split = dec.Split(':');
                            // Property names are lowercased, so "LEFT" and "left" reach the same
                            // case.
                            string type = split[0].Trim().ToLower();
                            // Every space and every "px" is stripped from the value, so " 12 px"
                            // becomes "12" before parsing.
                            string value = split[1].TrimEnd(';').Trim().Replace(" ", "").Replace("px", "");
                            
                            // A property name with no matching case falls through and leaves
                            // Setters[i] null.
                            switch (type)
                            {
                                case "left":
                                    // InvariantCulture makes '.' the decimal separator whatever
                                    // the user's locale, so "1.5" parses as 1.5.
                                    newRule.Setters[i] = new Setter(Canvas.LeftProperty, Double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                                    break;

                                case "top":
                                    newRule.Setters[i] = new Setter(Canvas.TopProperty, Double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                                    break;

                                case "width":
                                    newRule.Setters[i] = new Setter(FrameworkElement.WidthProperty, Double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                                    break;

                                case "height":
                                    newRule.Setters[i] = new Setter(FrameworkElement.HeightProperty, Double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                                    break;

                                case "font-family":
                                    newRule.Setters[i] = new Setter(TextBlock.FontFamilyProperty, new FontFamily(value));
                                    break;

                                case "font-size":
                                    newRule.Setters[i] = new Setter(TextBlock.FontSizeProperty, Double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));                                    
                                    break;

                                case "opacity":
                                    newRule.Setters[i] = new Setter(UIElement.OpacityProperty, Double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                                    break;

                                case "border-color":
                                    // border-color maps to Stroke and background-color to Fill, so
                                    // these two properties target Shape elements.
                                    newRule.Setters[i] = new Setter(Shape.StrokeProperty, new SolidColorBrush(HexToRgbColor(value)));
                                    break;

                                case "background-color":
                                    newRule.Setters[i] = new Setter(Shape.FillProperty, new SolidColorBrush(HexToRgbColor(value)));
                                    break;

                                case "visibility":
                                    // Only "visible" and "collapsed" are accepted, in any letter
                                    // case, and any other value leaves the slot null.
                                    if (value.ToLower() == "visible" || value.ToLower() == "collapsed")
                                    {
                                        Visibility visibility = (Visibility)Enum.Parse(typeof(Visibility), value, true);
                                        newRule.Setters[i] = new Setter(UIElement.VisibilityProperty, visibility);
                                    }
                                    break;
                            }
                        }
                        _Rules.Add(newRule);
                    }
                }

                #endregion

            }
            // Raise the event
            if (StyleLoaded != null)
            {
                StyleLoaded(sender, e);
            }
        }

        /// <summary>
        /// Looks up each rule's selector with FindName and sets each non-null setter as a local
        /// value, so a later rule for the same name overrides earlier ones property by property.
        /// </summary>
        public void ApplyToCanvas(Canvas canvas)
        {
            // For each rule, find the element for the selector, and apply the properties:
            foreach (Rule rule in _Rules)
            {
                var x = canvas.FindName(rule.Name);

                if (x != null)
                {
                    // FindName returns an object, so it is cast to DependencyObject to make
                    // SetValue available.
                    var element = x as DependencyObject;

                    if (element != null)
                    {
                        for (int j = 0; j < rule.Setters.Length; j++)
                        {
                            // a declaration the parser does not take leaves its setter empty
                            if (rule.Setters[j] != null)
                                element.SetValue(rule.Setters[j].Property, rule.Setters[j].Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expands three-digit shorthand and reads the low 24 bits as red, green and blue, always
        /// fully opaque; e.g. "#f80" becomes "ff8800", giving r=255, g=136, b=0.
        /// </summary>
        private Color HexToRgbColor(string hex)
        {
            int r, g, b, rgba;

            hex = hex.TrimStart('#');
            if (hex.Length == 3)
            {
                hex = new string(new char[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
            }
            rgba = (int)(long.Parse(hex, System.Globalization.NumberStyles.HexNumber));
            // The masks drop any digits above the low 24 bits, such as the leading byte of an
            // eight-digit value.
            r = (rgba & 0xff0000) >> 16;
            g = (rgba & 0x00ff00) >> 8;
            b = rgba & 0x0000ff;

            return Color.FromArgb(255, (byte)r, (byte)g, (byte)b);
        }
    }
}
