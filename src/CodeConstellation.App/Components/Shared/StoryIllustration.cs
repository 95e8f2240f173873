/*
 * Draws a fixed SVG storyboard of five cards linked by arrows, with one card highlighted. The
 * static Cards table supplies each card's kind, label, position and width. The render method first
 * emits the shared definitions, a background halo and all arrows, then loops over Cards. It looks
 * up each card's icon, colour and caption through Semantic.Of and draws a translated group for it.
 * Arrow coordinates are literal numbers matched to the card geometry, so moving a card means
 * editing the path data too.
 */
using CodeConstellation.Core.Endpoints;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CodeConstellation.App.Components.Shared;

/// <summary>
/// A storyboard of one endpoint's anatomy: a chain of cards (icon, caption and colour from
/// <see cref="Semantic"/>), with one step lit as the "current" beat. Two rows: the happy
/// path (order → validate → [The order] → order-placed); a branch row drops down to the warehouse
/// queue. Pure SVG.
/// </summary>
public class StoryIllustration : ComponentBase
{
    /// <summary>
    /// Coordinates are viewBox units. The top row steps by 126: a 102-wide card starting at 16 ends
    /// at 118, which leaves the 24-unit gap that the first arrow spans. The branch card's centre is
    /// 236 + 166/2 = 319, which is the x of the vertical arrow.
    /// </summary>
    private static readonly Card[] Cards =
    [
        new(StepKind.User, "An order", 16, 50),
        new(StepKind.Decision, "Is it valid?", 142, 50),
        new(StepKind.Command, "The order", 268, 50, Current: true),
        new(StepKind.Event, "Order placed", 394, 50),
        new(StepKind.Queue, "The warehouse", 236, 150, W: 166),
    ];

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        {
            // The 520×250 viewBox holds the rightmost card (394 + 102 = 496) and the branch card's
            // bottom edge (150 + 56 = 206) with margin.
            __builder.OpenElement(0, "svg");
            __builder.AddAttribute(1, "viewBox", "0 0 520 250");
            __builder.AddAttribute(2, "class", "block w-full");
            __builder.AddAttribute(3, "role", "img");
            __builder.AddAttribute(4, "aria-label", "A story: receives, checks, saves, tells another system, replies");
            {
                __builder.OpenElement(5, "defs");
                // The story-arrow marker is referenced by marker-end on the arrow group below.
                // orient="auto" turns each arrowhead to follow its path's direction.
                __builder.AddMarkupContent(6, "<marker id=\"story-arrow\" viewBox=\"0 0 10 10\" refX=\"9\" refY=\"5\" markerWidth=\"7\" markerHeight=\"7\" orient=\"auto\"><path d=\"M1 1.5 9 5 1 8.5\" fill=\"none\" stroke=\"rgba(255,255,255,0.4)\" stroke-width=\"1.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></marker>\r\n        ");
                {
                    // The story-halo gradient fades from 20% violet at the centre to transparent
                    // at the rim. It fills the backdrop ellipse that follows.
                    __builder.OpenElement(7, "radialGradient");
                    __builder.AddAttribute(8, "id", "story-halo");
                    __builder.AddAttribute(9, "cx", "50%");
                    __builder.AddAttribute(10, "cy", "50%");
                    __builder.AddAttribute(11, "r", "50%");
                    {
                        __builder.OpenElement(12, "stop");
                        __builder.AddAttribute(13, "offset", "0%");
                        __builder.AddAttribute(14, "stop-color", "#a78bfa");
                        __builder.AddAttribute(15, "stop-opacity", "0.2");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(16, "\r\n            ");
                        __builder.OpenElement(17, "stop");
                        __builder.AddAttribute(18, "offset", "100%");
                        __builder.AddAttribute(19, "stop-color", "#a78bfa");
                        __builder.AddAttribute(20, "stop-opacity", "0");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // The halo ellipse is centred near the middle of the card layout and is painted
                // first, so it sits behind everything.
                __builder.AddMarkupContent(21, "\r\n\r\n    <ellipse cx=\"270\" cy=\"110\" rx=\"250\" ry=\"120\" fill=\"url(#story-halo)\"></ellipse>\r\n\r\n    ");
                // Arrows are painted before the cards, so card fills cover any overlap. Each
                // horizontal path runs at y 78, the vertical middle of a 56-high card at y 50. The
                // drop runs from 108 to 146, between the top row's bottom (106) and the branch
                // card's top (150).
                __builder.AddMarkupContent(22, "<g fill=\"none\" stroke=\"rgba(255,255,255,0.32)\" stroke-width=\"1.5\" marker-end=\"url(#story-arrow)\"><path d=\"M118 78H142\"></path>\r\n        <path d=\"M244 78H268\"></path>\r\n        <path d=\"M370 78H394\"></path>\r\n        <path d=\"M319 108V146\"></path></g>");
                // The sequence numbers inside this loop are the same on every iteration. Blazor's
                // diff tolerates this because each card is emitted in the same order from the same
                // positions.
                foreach (var c in Cards)
                {
                    // The kind alone decides the icon name, the outline colour and the small
                    // caption drawn on the card.
                    var (icon, stroke, caption) = Semantic.Of(c.Kind);
                    {
                        __builder.OpenElement(23, "g");
                        // Translating the group lets every inner coordinate below be relative to
                        // the card's top-left corner.
                        __builder.AddAttribute(24, "transform", "translate(" + c.X.ToString() + " " + c.Y.ToString() + ")");
                        {
                            __builder.OpenElement(25, "rect");
                            __builder.AddAttribute(26, "width", c.W);
                            __builder.AddAttribute(27, "height", "56");
                            __builder.AddAttribute(28, "rx", "14");
                            __builder.AddAttribute(29, "fill", "#0e0e13");
                            __builder.AddAttribute(30, "stroke", stroke);
                            // The current card gets a near-opaque outline, and the others are
                            // dimmed to 0.35.
                            __builder.AddAttribute(31, "stroke-opacity", c.Current ? "0.9" : "0.35");
                            __builder.CloseElement();
                            // Only the Command card sets Current. It gets a second, thicker
                            // outline carrying the animate-twinkle class, layered over the base
                            // rectangle.
                            if (c.Current)
                            {
                                __builder.OpenElement(32, "rect");
                                __builder.AddAttribute(33, "width", c.W);
                                __builder.AddAttribute(34, "height", "56");
                                __builder.AddAttribute(35, "rx", "14");
                                __builder.AddAttribute(36, "fill", "none");
                                __builder.AddAttribute(37, "stroke", stroke);
                                __builder.AddAttribute(38, "stroke-width", "2");
                                __builder.AddAttribute(39, "class", "animate-twinkle");
                                __builder.CloseElement();
                            }
                            __builder.OpenElement(40, "g");
                            __builder.AddAttribute(41, "transform", "translate(12 11)");
                            // Setting the CSS color to the stroke colour lets the icon group
                            // inherit the card's colour.
                            __builder.AddAttribute(42, "style", "color: " + stroke);
                            __builder.OpenComponent<Icon>(43);
                            __builder.AddComponentParameter(44, "Name", icon);
                            __builder.AddComponentParameter(45, "Size", 13);
                            __builder.CloseComponent();
                            __builder.CloseElement();
                            __builder.AddMarkupContent(46, "\r\n            ");
                            // The caption is inserted as raw markup, upper-cased, and sits on the
                            // icon's line to its right (x 31).
                            __builder.AddContent(47, (MarkupString)$"<text x=\"31\" y=\"21.5\" fill=\"{stroke}\" font-size=\"8\" font-weight=\"500\" letter-spacing=\"1.2\">{caption.ToUpperInvariant()}</text>");
                            __builder.AddMarkupContent(48, "\r\n            ");
                            // The label goes on a second line at y 41, in near-white, beneath the
                            // caption.
                            __builder.AddContent(49, (MarkupString)("<text x=\"12\" y=\"41\" fill=\"#f4f4f6\" font-size=\"10.5\" font-weight=\"500\">" + c.Label + "</text>"));
                        }
                        __builder.CloseElement();
                    }
                }
            }
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// The default width of 102 is the one the top-row gaps and arrows are measured against.
    /// </summary>
    private sealed record Card(StepKind Kind, string Label, int X, int Y, bool Current = false, int W = 102);
}
