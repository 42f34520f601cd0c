/*
 * Turns an HTML fragment into a WPF FlowDocument. The input is first patched so it parses as XML:
 * line breaks are closed and non-breaking-space entities are rewritten. It is then parsed under an
 * artificial root, and whitespace-only text that would add stray spaces is removed. Top-level
 * paragraphs and lists become blocks, and any loose inline content is collected into running
 * paragraphs. ConvertirInline maps nested tags recursively onto Bold, Italic, Underline, styled
 * Span and LineBreak. Any exception, for example from an undefined entity like "&eacute;" or an
 * unclosed tag, replaces the whole result with the input's tag-stripped text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;

namespace GalmeVio.Core;

/// <summary>
/// Convertit le HTML minimaliste (paragraphes, listes, gras, italique, souligné, spans stylés)
/// en <see cref="FlowDocument"/> WPF natif.<para/>
///
/// Pattern d'échec : ce convertisseur ne doit jamais lancer d'exception ; en cas de souci il
/// renvoie un document contenant le texte brut sans balises.
/// </summary>
public static class HtmlVersFlowDocument
{
    public static FlowDocument Convertir(string? html)
    {
        // Created outside the try so the catch can reuse it; these defaults apply wherever a span
        // style does not override them.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            PagePadding = new Thickness(0)
        };
        try
        {
            // Normalisation du <br> : certaines sources WYSIWYG ne ferment pas la balise, ce qui
            // rend le XML mal formé et produirait un repli texte brut entier.
            var xhtml = Regex.Replace(html ?? "", @"<br\s*/?\s*>", "<br/>", RegexOptions.IgnoreCase);
            // Compression des rafales de nbsp avant conversion XML.
            xhtml = Regex.Replace(xhtml, @"(?:&nbsp;|&NBSP;|&#160;|&#x[aA]0;){2,}", " ");
            // Each remaining non-breaking-space entity becomes a literal U+00A0, because
            // XDocument.Parse knows only the five XML entities and would throw on "&nbsp;".
            xhtml = Regex.Replace(xhtml, @"&nbsp;|&NBSP;|&#160;|&#x[aA]0;", "\u00A0");

            // The wrapper root lets fragments with several top-level nodes or bare text parse, and
            // PreserveWhitespace keeps whitespace text nodes so the filter below can decide which
            // to drop.
            var element = XDocument.Parse($"<racine>{xhtml}</racine>", LoadOptions.PreserveWhitespace).Root!;
            // Whitespace-only text is kept only between two inline elements, where it separates
            // their words; next to a block, a line break or an element's edge it is dropped.
            static bool EstEnLigne(XNode? n) => n is XElement { Name.LocalName: not ("p" or "ul" or "ol" or "li" or "br") };
            // ToList materialises the matches before removal so the tree is not changed while
            // DescendantNodes is enumerated. U+00A0 is not among the trimmed characters, so
            // nbsp-only text survives. Example: in "<b>a</b> <i>b</i>" the space stays, while the
            // newline in "<p>x</p>\n<p>y</p>" goes.
            foreach (var blanc in element.DescendantNodes().OfType<XText>()
                .Where(t => t.Value.Trim(' ', '\t', '\r', '\n') == "" && !(EstEnLigne(t.PreviousNode) && EstEnLigne(t.NextNode)))
                .ToList())
            {
                blanc.Remove();
            }
            // Collects root-level inline nodes (text, b, span, br, unknown tags) that sit between
            // blocks; it is flushed before each p or list so document order is kept.
            Paragraph? paragraphe = null;
            foreach (var noeud in element.Nodes())
            {
                if (noeud is XElement elt && elt.Name.LocalName == "p")
                {
                    if (paragraphe is not null)
                    {
                        doc.Blocks.Add(paragraphe);
                        paragraphe = null;
                    }
                    // Must run before the children are converted, because it removes the detected
                    // bullet span from elt; level 0 means no bullet was found.
                    var niveauPuce = DetecterEtRetirerPuceWord(elt, out var caracterePuce);
                    // Example: level 2 gives a left indent of 44 and a bottom margin of 4, while
                    // level 0 gives no indent and a bottom margin of 8, so bullet lines sit closer
                    // together.
                    var paraNouveau = new Paragraph { Margin = new Thickness(niveauPuce > 0 ? 22 * niveauPuce : 0, 0, 0, niveauPuce > 0 ? 4 : 8) };
                    if (niveauPuce > 0)
                    {
                        // The level check guarantees caracterePuce was set, so the "•" fallback is
                        // never reached by the current detection.
                        paraNouveau.Inlines.Add(new Run((caracterePuce ?? "•") + "  "));
                    }

                    foreach (var n in elt.Nodes())
                    {
                        foreach (var inline in ConvertirInline(n))
                        {
                            paraNouveau.Inlines.Add(inline);
                        }
                    }
                    doc.Blocks.Add(paraNouveau);
                }
                else if (noeud is XElement listElt && (listElt.Name.LocalName == "ul" || listElt.Name.LocalName == "ol"))
                {
                    if (paragraphe is not null)
                    {
                        doc.Blocks.Add(paragraphe);
                        paragraphe = null;
                    }
                    // Nested ul/ol inside the list are handled by ConstruireListe recursively, not
                    // by this loop.
                    doc.Blocks.Add(ConstruireListe(listElt));
                }
                else
                {
                    if (paragraphe is null)
                    {
                        // Created lazily so that runs of blocks do not leave empty paragraphs
                        // between them.
                        paragraphe = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
                    }
                    foreach (var inline in ConvertirInline(noeud))
                    {
                        paragraphe.Inlines.Add(inline);
                    }
                }
            }

            // Unlike the flushes before p and lists, the final one skips a paragraph whose nodes
            // yielded no inlines, such as an empty unknown element.
            if (paragraphe is not null && paragraphe.Inlines.Count > 0)
            {
                doc.Blocks.Add(paragraphe);
            }
            // Reached for empty or whitespace-only input, which then gets a single paragraph
            // holding the (possibly empty) stripped text.
            if (doc.Blocks.Count == 0)
            {
                doc.Blocks.Add(new Paragraph(new Run(ExtraireTexteBrut(html))));
            }
        }
        catch
        {
            // Removes any blocks added before the failure so the fallback is not mixed with
            // partial output.
            doc.Blocks.Clear();
            doc.Blocks.Add(new Paragraph(new Run(ExtraireTexteBrut(html))));
        }
        return doc;
    }

    /// <summary>
    /// Only li children are read. Each item gets a leading paragraph that receives all of its
    /// inline content, even inline content that follows a nested list, while nested lists are
    /// appended after it as extra blocks.
    /// </summary>
    private static System.Windows.Documents.List ConstruireListe(XElement elListe)
    {
        var liste = new System.Windows.Documents.List
        {
            MarkerStyle = elListe.Name.LocalName == "ul" ? TextMarkerStyle.Disc : TextMarkerStyle.Decimal,
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(24, 0, 0, 0)
        };
        foreach (var li in elListe.Elements("li"))
        {
            var paraInterieur = new Paragraph { Margin = new Thickness(0, 0, 0, 4) };
            var liItem = new ListItem(paraInterieur);
            foreach (var n in li.Nodes())
            {
                if (n is XElement sousListeElement && (sousListeElement.Name.LocalName == "ul" || sousListeElement.Name.LocalName == "ol"))
                {
                    liItem.Blocks.Add(ConstruireListe(sousListeElement));
                    continue;
                }
                foreach (var inline in ConvertirInline(n))
                {
                    paraInterieur.Inlines.Add(inline);
                }
            }
            liste.ListItems.Add(liItem);
        }
        return liste;
    }

    /// <summary>
    /// Lazy iterator: nodes other than text and elements, such as XML comments, yield nothing.
    /// Nested block tags like p reaching here are unwrapped through the default case.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Inline> ConvertirInline(XNode noeud)
    {
        switch (noeud)
        {
            case XText texte:
                {
                    // Example: "a \n\t b" becomes "a b". A non-empty value never collapses to
                    // empty, so only an empty text node yields no Run.
                    var valeur = Regex.Replace(texte.Value, @"[ \t\r\n]+", " ");
                    if (valeur.Length > 0)
                    {
                        yield return new Run(valeur);
                    }
                    break;
                }
            case XElement elt:
                {
                    switch (elt.Name.LocalName)
                    {
                        case "br":
                            yield return new LineBreak();
                            break;
                        case "strong":
                        case "b":
                            {
                                var bold = new Bold();
                                foreach (var n in elt.Nodes())
                                {
                                    foreach (var inline in ConvertirInline(n))
                                    {
                                        bold.Inlines.Add(inline);
                                    }
                                }
                                yield return bold;
                                break;
                            }
                        case "em":
                        case "i":
                            {
                                var italic = new Italic();
                                foreach (var n in elt.Nodes())
                                {
                                    foreach (var inline in ConvertirInline(n))
                                    {
                                        italic.Inlines.Add(inline);
                                    }
                                }
                                yield return italic;
                                break;
                            }
                        case "u":
                            {
                                var underline = new Underline();
                                foreach (var n in elt.Nodes())
                                {
                                    foreach (var inline in ConvertirInline(n))
                                    {
                                        underline.Inlines.Add(inline);
                                    }
                                }
                                yield return underline;
                                break;
                            }
                        case "span":
                            {
                                var span = new Span();
                                // The style is set on the container before its children are added;
                                // the children inherit it, and nested Bold or Italic still
                                // override it.
                                AppliquerStyle(span, elt.Attribute("style")?.Value);
                                foreach (var n in elt.Nodes())
                                {
                                    foreach (var inline in ConvertirInline(n))
                                    {
                                        span.Inlines.Add(inline);
                                    }
                                }
                                yield return span;
                                break;
                            }
                        // Unknown tags are unwrapped: their converted children are passed up
                        // unformatted and their attributes are dropped, so "<a href=...>t</a>"
                        // yields just "t".
                        default:
                            {
                                foreach (var n in elt.Nodes())
                                {
                                    foreach (var inline in ConvertirInline(n))
                                    {
                                        yield return inline;
                                    }
                                }
                                break;
                            }
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Détecte la puce de liste exportée par Word en tête de paragraphe (span portant une police
    /// et ne contenant qu'un ou deux caractères) et la retranscrit en puce manuelle « • » ou « ◦ ».
    /// Retirer ce span est indispensable : sinon la puce d'origine demeure affichée à côté de celle
    /// réinsérée et la liste apparaît doublée.
    /// </summary>
    private static int DetecterEtRetirerPuceWord(XElement p, out string? caracterePuce)
    {
        caracterePuce = null;
        // Leading whitespace before the span was already removed by the whitespace filter in
        // Convertir, so the span can be the first node here.
        if (p.FirstNode is not XElement elt || elt.Name.LocalName != "span")
        {
            return 0;
        }
        string? police = null;
        var style = elt.Attribute("style")?.Value;
        if (style is not null)
        {
            police = ExtrairePoliceBrute(style);
        }
        if (police is null)
        {
            return 0;
        }
        // Only the text nodes before the span's first child element count. A one- or two-character
        // mark such as "x " trims to "x" and qualifies, while an empty span or a longer text does
        // not.
        var texte = string.Concat(elt.Nodes().TakeWhile(n => n is XText).Cast<XText>().Select(t => t.Value)).Trim();
        if (texte.Length == 0 || texte.Length > 2)
        {
            return 0;
        }
        // Courier New désigne le niveau 2, toute autre police le niveau 1.
        var niveau = police.Equals("Courier New", System.StringComparison.OrdinalIgnoreCase) ? 2 : 1;
        // The detected span is removed only after every check has passed, so a paragraph that
        // merely begins with a styled span is left intact.
        caracterePuce = niveau == 1 ? "•" : "◦";
        elt.Remove();
        return niveau;
    }

    /// <summary>
    /// Returns the value of the first font-family declaration with quotes trimmed from both ends,
    /// e.g. "font-family: 'Courier New'" gives "Courier New", or null if there is none.
    /// </summary>
    private static string? ExtrairePoliceBrute(string style)
    {
        foreach (var declaration in style.Split(';', System.StringSplitOptions.RemoveEmptyEntries))
        {
            // A limit of 2 keeps any further colons inside the value.
            var paires = declaration.Split(':', 2);
            if (paires.Length == 2 && paires[0].Trim().Equals("font-family", System.StringComparison.OrdinalIgnoreCase))
            {
                return paires[1].Trim().Trim('"', '\'');
            }
        }
        return null;
    }

    /// <summary>
    /// Declarations are applied in order, so a repeated property ends with its last valid value.
    /// Unknown properties are ignored.
    /// </summary>
    private static void AppliquerStyle(Span span, string? style)
    {
        if (string.IsNullOrWhiteSpace(style))
        {
            return;
        }
        foreach (var declaration in style.Split(';', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var paires = declaration.Split(':', 2);
            if (paires.Length != 2)
            {
                continue;
            }
            // Only the property name is lowercased, so "COLOR" matches but values keep their case.
            var nom = paires[0].Trim().ToLowerInvariant();
            var valeur = paires[1].Trim();
            try
            {
                switch (nom)
                {
                    case "font-family":
                        span.FontFamily = new FontFamily(valeur.Trim('"', '\''));
                        break;
                    case "font-size":
                        span.FontSize = ConvertirTaillePolice(valeur);
                        break;
                    case "color":
                        // A value the converter cannot parse throws and is skipped by the catch
                        // below, leaving the inherited colour.
                        var brush = new System.Windows.Media.BrushConverter().ConvertFromString(valeur) as Brush;
                        if (brush is not null)
                        {
                            span.Foreground = brush;
                        }
                        break;
                    case "font-weight":
                        // Example: "bold" and "700" give Bold, while "500" and "bolder" give
                        // Normal.
                        span.FontWeight = valeur.Equals("bold", System.StringComparison.OrdinalIgnoreCase)
                            || (int.TryParse(valeur, out var poids) && poids >= 600)
                            ? FontWeights.Bold : FontWeights.Normal;
                        break;
                    case "font-style":
                        span.FontStyle = valeur.Equals("italic", System.StringComparison.OrdinalIgnoreCase)
                            ? FontStyles.Italic : FontStyles.Normal;
                        break;
                    case "text-decoration":
                        // Contains is case-sensitive here, so "UNDERLINE" is ignored, and a value
                        // such as "none" clears nothing.
                        if (valeur.Contains("underline"))
                        {
                            span.TextDecorations = TextDecorations.Underline;
                        }
                        break;
                }
            }
            catch
            {
                // Valeur de style invalide (police inconnue, couleur mal formée...) : on ignore
                // simplement cette déclaration plutôt que de tout faire échouer.
            }
        }
    }

    /// <summary>Les tailles de police sont en pt ou en px ;
    /// on ramène tout en pixels, l'unité native de WPF.</summary>
    private static double ConvertirTaillePolice(string valeurCss)
    {
        // Reads the leading digits and dots. Example: "10.5pt" gives 10.5, which becomes 14 px,
        // "16px" gives 16, and "larger" or "-2px" give an empty string and fall back to 14.
        var digits = new string(valeurCss.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
        if (!double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var nombre))
        {
            // 14 matches the document's default FontSize.
            return 14;
        }
        // 1 pt = 96/72 px à l'affichage standard WPF.
        return valeurCss.TrimEnd().EndsWith("pt", System.StringComparison.OrdinalIgnoreCase)
            ? nombre * 96.0 / 72.0
            : nombre;
    }

    /// <summary>
    /// Each tag becomes a space and the ends are trimmed, but entities are not decoded. Example:
    /// "&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;/p&gt;" gives "a  b".
    /// </summary>
    private static string ExtraireTexteBrut(string? html)
        => string.IsNullOrEmpty(html) ? "" : Regex.Replace(html, @"<[^>]+>", " ").Trim();
}
