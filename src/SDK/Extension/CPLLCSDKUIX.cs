using System.Net;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Builds the HTML of an extension page. Each begin has its end; the int arguments are the
    /// indentation of the element's line.
    /// </summary>
    public static class CPLLCSDKUIX
    {
        static string _line(int indent, string html) => "\n" + new string(' ', indent) + html;

        static string _encode(string text) => WebUtility.HtmlEncode(text ?? string.Empty);

        /// <summary>
        /// Opens the document and the body, with links back home, to the room and back as asked.
        /// The body's classes mark a tile-only page and a page behind a pin code.
        /// </summary>
        public static string uiHeader(bool hasHome, bool hasRoom, bool hasBack = false, bool hasTileOnly = false, bool hasPin = false)
        {
            var css = ((hasTileOnly ? "tile-only " : string.Empty) + (hasPin ? "pin" : string.Empty)).Trim();
            var nav = (hasHome ? _line(4, "<a class=\"nav-home\" href=\"/\">Home</a>") : string.Empty) +
                      (hasRoom ? _line(4, "<a class=\"nav-room\" href=\"#room\">Room</a>") : string.Empty) +
                      (hasBack ? _line(4, "<a class=\"nav-back\" href=\"javascript:history.back()\">Back</a>") : string.Empty);
            return "<!DOCTYPE html>\n<html>\n<head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"></head>" +
                   "\n<body" + (css.Length > 0 ? " class=\"" + css + "\"" : string.Empty) + ">" +
                   (nav.Length > 0 ? _line(2, "<nav>") + nav + _line(2, "</nav>") : string.Empty);
        }

        /// <summary>
        /// Opens the page's main element; scroll lets a long page scroll.
        /// </summary>
        public static string uiPageBegin(string name, bool scroll) => _line(2, "<main id=\"" + _encode(name) + "\" class=\"page" + (scroll ? " scroll" : string.Empty) + "\">");

        public static string uiPageEnd() => _line(2, "</main>");

        /// <summary>
        /// Closes the body and the document, with a footer line when text is given.
        /// </summary>
        public static string uiFooter(string text) => (string.IsNullOrEmpty(text) ? string.Empty : _line(2, "<footer>" + _encode(text) + "</footer>")) + "\n</body>\n</html>";

        public static string uiControlGroupBegin(string title, int indent) => _line(indent, "<section class=\"control-group\">") + _line(indent + 2, "<h2>" + _encode(title) + "</h2>");

        public static string uiControlGroupEnd(int indent) => _line(indent, "</section>");

        public static string uiButtonGroupBegin(int indent) => _line(indent, "<div class=\"button-group\">");

        public static string uiButtonGroupEnd(int indent) => _line(indent, "</div>");

        /// <summary>
        /// A large button with its icon; a disabled button cannot be pressed, a selected one is
        /// shown pressed.
        /// </summary>
        public static string uiButtonLarge(string text, string icon, bool enabled, bool selected) =>
            _line(17, "<button class=\"button-large" + (selected ? " selected" : string.Empty) + "\" data-icon=\"" + _encode(icon) + "\"" + (enabled ? string.Empty : " disabled") + ">" + _encode(text) + "</button>");
    }
}
