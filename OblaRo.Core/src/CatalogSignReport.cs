/*
 * Renders catalog price signs into one self-contained HTML document of letter-size pages. Html
 * gets the print copies from CatalogSignRules.PrintCopies and renders each distinct sign once as
 * an SVG symbol through Svg. It then places one use reference per copy and groups perPage
 * references into each page section. Svg walks the field records of a JSON layout template loaded
 * once from embedded resources, and turns boxes, lines, pictures and text expressions into SVG
 * elements. Barcode fields call BarcodePattern, and pictures come from the caller's localImage
 * callback, cached per path and checked for total size and data-URI type.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace OblaRo.Core;

/// <summary>Renders catalog price signs as printable HTML pages.</summary>
public static class CatalogSignReport
{
    /// <summary>Loads an embedded JSON resource.</summary>
    private static T Resource<T>(string name)
    {
        // Resource names are prefixed with the assembly's root namespace and folder, so a file
        // under Resources is looked up as "OblaRo.Core.Resources." plus its file name.
        using var stream = typeof(CatalogSignReport).Assembly.GetManifestResourceStream("OblaRo.Core.Resources." + name)
            ?? throw new InvalidDataException("The sign layout resource is missing.");
        // A JSON literal null deserializes to null and becomes an InvalidDataException here, while
        // malformed JSON makes the serializer throw on its own.
        return JsonSerializer.Deserialize<T>(stream) ?? throw new InvalidDataException("The sign layout resource is invalid.");
    }

    /// <summary>
    /// Maps a template name to its field records, each a dictionary of string properties such as
    /// HPOS, OBJTYPE or EXPR; Lazy parses the resource once on first use and shares the result
    /// across threads.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Dictionary<string, string>[]>> Layouts =
        new(() => Resource<Dictionary<string, Dictionary<string, string>[]>>("CatalogSignLayouts.json"));

    /// <summary>
    /// Indexed by Code 128 symbol value, including start and check values, so BarcodePattern needs
    /// at least 106 entries here.
    /// </summary>
    private static readonly Lazy<string[]> Patterns = new(() => Resource<string[]>("Code128Patterns.json"));

    /// <summary>Escapes local catalog text for inclusion in the report.</summary>
    private static string Escape(string value) => WebUtility.HtmlEncode(value);

    /// <summary>Formats an invariant SVG coordinate or size.</summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Builds the CODE128 encodation for a local POS code.</summary>
    public static string BarcodePattern(string code)
    {
        // Accepts only characters from space to tilde, because code B maps each one to value 0–94
        // by subtracting 32.
        if (code.Length is < 1 or > 16 || code.Any(c => c is < ' ' or > '~'))
        {
            throw new ArgumentException("Printed Code 128 barcodes require 1–16 printable ASCII characters.");
        }

        // True only when count characters exist from position at and all are ASCII digits, so
        // running past the end gives false.
        bool Digits(int at, int count) => at + count <= code.Length && Enumerable.Range(at, count).All(x => char.IsAsciiDigit(code[x]));
        // Starts in code C (start value 105) only when the code begins with four digits; otherwise
        // it starts in code B (104).
        var useC = Digits(0, 4);
        var values = new List<int> { useC ? 105 : 104 };
        for (var i = 0; i < code.Length;)
        {
            if (useC)
            {
                // Each digit pair becomes one value, so "07" becomes 7.
                if (Digits(i, 2))
                {
                    values.Add((code[i] - '0') * 10 + code[i + 1] - '0');
                    i += 2;
                }
                else
                {
                    // Value 100 switches to code B when no digit pair follows, without advancing
                    // i, so the same character is encoded in B on the next pass. For example,
                    // "12345" gives 105, 12, 34, 100, 21.
                    values.Add(100);
                    useC = false;
                }
            }
            else if (Digits(i, 4))
            {
                // Value 99 switches to code C when four digits follow, again without consuming a
                // character.
                values.Add(99);
                useC = true;
            }
            else
            {
                values.Add(code[i++] - 32);
            }
        }

        // The start value has weight 1 and each later value is weighted by its position. For 105,
        // 12, 34, 100, 21 the sum is 105+12+68+300+84 = 569, and 569 % 103 gives check value 54.
        var checksum = values[0];
        for (var i = 1; i < values.Count; i++)
        {
            checksum += i * values[i];
        }

        values.Add(checksum % 103);
        // Produces a string of '0' and '1' modules, with ten blank modules of quiet zone on each
        // side of the symbols and the stop pattern.
        return new string('0', 10) + string.Concat(values.Select(x => Patterns.Value[x])) + "1100011101011" + new string('0', 10);
    }

    /// <summary>Builds an HTML document with the print copies of the signs, laid out per page in the selected layout.</summary>
    public static string Html(
        IEnumerable<CatalogSign> signs,
        CatalogSignLayout layout,
        CatalogSignTheme theme,
        DateOnly today,
        Func<string, string?>? localImage = null)
    {
        // IsDefined rejects integers cast to the enums that match no declared member.
        if (!Enum.IsDefined(layout) || !Enum.IsDefined(theme))
        {
            throw new ArgumentException("Choose a sign layout and color theme.");
        }

        var copies = CatalogSignRules.PrintCopies(signs, today);
        // Layout One holds 1 sign per page, Two holds 2 in portrait, and any other layout holds 4
        // in landscape with two columns only for Four.
        var perPage = layout switch { CatalogSignLayout.One => 1, CatalogSignLayout.Two => 2, _ => 4 };
        var landscape = layout != CatalogSignLayout.Two;
        var columns = layout == CatalogSignLayout.Four ? 2 : 1;
        var width = landscape ? "10.5in" : "8in";
        var height = landscape ? "8in" : "10.5in";
        // The content policy allows only inline styles and data: images, which matches the
        // data-URI check applied to pictures below.
        var html = new StringBuilder("<!doctype html><html lang='en'><head><meta charset='utf-8'><meta http-equiv='Content-Security-Policy' content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:\"><title>OblaRo price signs</title><style>");
        // The row count is perPage / columns, which gives 1×1 for One, 2 rows for Two and 2×2 for
        // Four; each section is one page-sized grid that breaks to a new printed page.
        html.Append("@page{size:letter ").Append(landscape ? "landscape" : "portrait").Append(";margin:.25in}*{box-sizing:border-box}body{margin:0;background:#243347}section{background:white;margin:18px auto;display:grid;overflow:hidden;width:").Append(width).Append(";height:").Append(height).Append(";grid-template-columns:repeat(").Append(columns).Append(",1fr);grid-template-rows:repeat(").Append(perPage / columns).Append(",1fr);break-after:page}section:last-child{break-after:auto}svg{width:100%;height:100%;min-height:0;min-width:0}svg *{print-color-adjust:exact;-webkit-print-color-adjust:exact}")
            .Append("@media screen{body{min-height:100vh;min-width:max-content;display:flex;flex-direction:column;padding:18px 0}section{flex:none;margin:0 auto 18px}section:first-of-type{margin-top:auto}section:last-child{margin-bottom:auto}}")
            .Append("@media print{body{background:white}section{margin:0}}</style></head><body>");
        // Caches results by picture path, ignoring case, so the callback runs once per path; null
        // results are cached too.
        var images = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Sums the characters of each distinct returned picture, and the whole document fails once
        // the total passes 16,777,216.
        var imageCharacters = 0L;
        // A hidden sprite holds one symbol per distinct sign, so repeated copies reuse its markup
        // instead of repeating it.
        html.Append("<svg xmlns='http://www.w3.org/2000/svg' style='position:absolute;width:0;height:0' aria-hidden='true'><defs>");
        // The position of each sign in this array becomes its symbol id, "sign" plus the index.
        var distinct = copies.Distinct().ToArray();
        for (var i = 0; i < distinct.Length; i++)
        {
            html.Append(Svg(distinct[i], layout, theme, path =>
            {
                if (!images.TryGetValue(path, out var value))
                {
                    value = localImage?.Invoke(path);
                    imageCharacters += value?.Length ?? 0;
                    if (imageCharacters > 16_777_216)
                    {
                        throw new ArgumentException("This print job has too many large pictures. Use smaller pictures or fewer signs.");
                    }

                    images[path] = value;
                }

                // The type check runs on every call, cache hits included. A null value passes
                // through, and Svg then draws no picture for that field.
                return value is not null
                    && !value.StartsWith("data:image/png;base64,", StringComparison.Ordinal)
                    && !value.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal)
                    && !value.StartsWith("data:image/bmp;base64,", StringComparison.Ordinal)
                    ? throw new ArgumentException("Use a local PNG, JPEG or BMP sign picture.")
                    : value;
            }, "sign" + i));
        }

        html.Append("</defs></svg>");
        for (var i = 0; i < copies.Count; i++)
        {
            // Opens a section on every perPage-th copy and closes it after the last slot or the
            // final copy, so 5 copies at 4 per page give sections for copies 0–3 and copy 4.
            if (i % perPage == 0)
            {
                html.Append("<section>");
            }

            // IndexOf uses the same default equality as Distinct, so it finds the symbol made for
            // an equal sign.
            var index = Array.IndexOf(distinct, copies[i]);
            html.Append("<svg xmlns='http://www.w3.org/2000/svg' role='img' aria-label='").Append(Escape(copies[i].Description)).Append("'><use href='#sign").Append(index).Append("' width='100%' height='100%'/></svg>");
            if (i % perPage == perPage - 1 || i == copies.Count - 1)
            {
                html.Append("</section>");
            }
        }

        return html.Append("</body></html>").ToString();
    }

    /// <summary>Renders one sign from its layout template as an SVG symbol.</summary>
    private static string Svg(CatalogSign sign, CatalogSignLayout format, CatalogSignTheme theme, Func<string, string?> image, string symbol)
    {
        // Template names do not follow layout order: Two uses rep_sign3, and Four or any other
        // layout uses rep_sign2. The sizes set the viewBox for template coordinates.
        var layoutName = format switch { CatalogSignLayout.Two => "rep_sign3", CatalogSignLayout.One => "rep_sign1", _ => "rep_sign2" };
        var (width, height) = format switch
        {
            CatalogSignLayout.Two => (850, 580),
            CatalogSignLayout.One => (1100, 850),
            _ => (550, 450),
        };

        // Any theme not listed gets the sale header with the Grocery colors.
        var (title, backgroundColor, borderColor) = theme switch
        {
            CatalogSignTheme.Grocery => ("GROCERY", "#FFBF80", "#FF8000"),
            CatalogSignTheme.Fish => ("FISH", "#77BBFF", "#0000FF"),
            CatalogSignTheme.Produce => ("PRODUCE", "#AEFFAE", "#008000"),
            CatalogSignTheme.Meat => ("MEAT", "#FF8080", "#FF0000"),
            _ => ("ON SALE NOW", "#FFBF80", "#FF8000"),
        };

        var result = new StringBuilder($"<symbol id='{symbol}' viewBox='0 0 {width} {height}'><rect width='100%' height='100%' fill='white'/>");
        // The first two words feed the cc.deslar field and the rest feed cc.lenstr, so "Chunky
        // peanut butter jar" splits into "Chunky peanut" and "butter jar".
        var words = sign.Description.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var title1 = string.Join(' ', words.Take(2));
        var title2 = string.Join(' ', words.Skip(2));
        foreach (var field in Layouts.Value[layoutName])
        {
            // Missing keys read as empty, D gives 0 for empty or unparsable numbers, and template
            // positions are divided by 100 into viewBox units.
            string V(string key) => field.GetValueOrDefault(key, "").Trim();
            double D(string key) => double.TryParse(V(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
            double x = D("HPOS") / 100, y = D("VPOS") / 100, w = D("WIDTH") / 100, h = D("HEIGHT") / 100;
            var objectType = V("OBJTYPE");
            var expression = V("EXPR").ToLowerInvariant();
            // Type 7 draws boxes, 6 lines, 17 pictures and 8 text, and other types draw nothing.
            if (objectType == "7")
            {
                var red = D("FILLRED");
                var green = D("FILLGREEN");
                var blue = D("FILLBLUE");
                // No fill when the pattern is 0 or red is negative. Grey (equal channels) stays as
                // rgb, pale colors with all channels at least 100 take the theme background, and
                // others take the border color, so 255,200,150 gives background and 255,0,0 gives
                // border.
                var fill = D("FILLPAT") == 0 || red < 0 ? "none" : red == green && green == blue ? $"rgb({red},{green},{blue})" : Math.Min(red, Math.Min(green, blue)) >= 100 ? backgroundColor : borderColor;
                result.Append($"<rect x='{N(x)}' y='{N(y)}' width='{N(w)}' height='{N(h)}' rx='5' fill='{fill}' stroke='#222' stroke-width='.6'/>");
            }
            else if (objectType == "6")
            {
                // The line starts at (x, y) and moves by the relative offset (w, h).
                result.Append($"<path d='M{N(x)} {N(y)}l{N(w)} {N(h)}' stroke='#555' stroke-width='.5'/>");
            }
            else if (objectType == "17")
            {
                var picture = V("NAME").ToLowerInvariant();
                // BarcodePattern throws for invalid barcodes, which aborts the whole document.
                if (picture.Contains("barcodeimage", StringComparison.Ordinal) && sign.Barcode.Length > 0)
                {
                    var pattern = BarcodePattern(sign.Barcode);
                    // Every module gets equal width, and the quiet-zone modules count toward the
                    // total.
                    var module = w / pattern.Length;
                    result.Append($"<rect x='{N(x)}' y='{N(y)}' width='{N(w)}' height='{N(h)}' fill='white'/><g fill='black' shape-rendering='crispEdges'>");
                    // Each run of '1' modules becomes one rectangle, while '0' modules are skipped
                    // and leave the white background.
                    for (var i = 0; i < pattern.Length;)
                    {
                        if (pattern[i] == '0')
                        {
                            i++;
                            continue;
                        }

                        var start = i;
                        while (i < pattern.Length && pattern[i] == '1')
                        {
                            i++;
                        }

                        result.Append($"<rect x='{N(x + start * module)}' y='{N(y)}' width='{N((i - start) * module)}' height='{N(h)}'/>");
                    }

                    result.Append("</g>");
                }
                else if (picture == "cc.picture" && sign.Picture.Length > 0 && image(sign.Picture) is { } src)
                {
                    // Escape encodes the data URI for use inside the quoted attribute.
                    result.Append($"<image x='{N(x)}' y='{N(y)}' width='{N(w)}' height='{N(h)}' href='{Escape(src)}' preserveAspectRatio='xMidYMid meet'/>");
                }
                else if (V("PICTURE") == "\"arrow.jpg\"" && sign.ShowRegularPrice)
                {
                    // Draws a faint arrow shape in place of the template's arrow picture, only
                    // when the regular price is shown.
                    result.Append($"<path d='M{N(x)} {N(y + h * .4)}H{N(x + w * .65)}V{N(y)}L{N(x + w)} {N(y + h * .5)}L{N(x + w * .65)} {N(y + h)}V{N(y + h * .6)}H{N(x)}Z' fill='{borderColor}' opacity='.2'/>");
                }
            }
            else if (objectType == "8")
            {
                // The first matching substring in this order decides the text, and any other
                // expression throws. Price "2/5.00" becomes "2 FOR $5.00", and "3.99" becomes
                // "$3.99".
                var value = expression.Contains("cc.vprice1", StringComparison.Ordinal) ? (sign.Price.Contains('/') ? sign.Price.Replace("/", " FOR $", StringComparison.Ordinal) : "$" + sign.Price) :
                    expression.Contains("cc.mintotal", StringComparison.Ordinal) ? (sign.MinimumPurchase == "" ? "" : "*FOR THE PURCHASE $" + sign.MinimumPurchase + " ") + (sign.LimitQuantity == "" ? "" : "*LIMITED QTY " + sign.LimitQuantity + " PER PURCHASE ") + sign.Note :
                    expression.Contains("ctod(", StringComparison.Ordinal) ? (sign.Starting == "" ? "UNLIMITED DATE" : "FROM " + sign.Starting + " TO " + sign.Ending) :
                    expression.Contains("_titulo", StringComparison.Ordinal) ? title :
                    expression.Contains("cc.regprice", StringComparison.Ordinal) ? (sign.ShowRegularPrice ? sign.RegularPrice : "") :
                    expression.Contains("reg. price", StringComparison.Ordinal) ? (sign.ShowRegularPrice ? "Reg. Price" : "") : expression.Contains("cc.special", StringComparison.Ordinal) ? sign.Special :
                    expression.Contains("cc.unitsize", StringComparison.Ordinal) ? sign.UnitSize :
                    expression.Contains("cc.measure", StringComparison.Ordinal) ? sign.Measure :
                    expression.Contains("cc.upc", StringComparison.Ordinal) ? sign.Barcode :
                    expression == "cc.deslar" ? title1 :
                    expression == "cc.lenstr" ? title2 : throw new InvalidDataException("The sign template contains an unsupported text field.");
                if (value.Length > 0)
                {
                    // Converts FONTSIZE points by 100/72 and caps it at 92% of the box height. The
                    // next line also caps it at the width over 0.57 per character, so 20
                    // characters in width 200 give at most about 17.54.
                    var size = Math.Min(D("FONTSIZE") * 100 / 72, h * .92);
                    size = Math.Min(size, w / Math.Max(1, value.Length * .57));
                    // Bit 1 of FONTSTYLE selects bold.
                    var weight = ((int)D("FONTSTYLE") & 1) == 1 ? "bold" : "normal";
                    // Only these two faces pass through, and any other face becomes Arial.
                    string family = V("FONTFACE") is "Arial Narrow" or "Courier New" ? V("FONTFACE") : "Arial";
                    result.Append($"<text x='{N(x + w / 2)}' y='{N(y + h / 2)}' text-anchor='middle' dominant-baseline='central' font-family='{family}, sans-serif' font-size='{N(size)}' font-weight='{weight}' fill='black'>{Escape(value)}</text>");
                }
            }
        }

        return result.Append("</symbol>").ToString();
    }
}
