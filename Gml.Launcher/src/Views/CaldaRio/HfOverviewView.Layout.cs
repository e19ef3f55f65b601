/*
 * Builds the launcher's start page entirely in code and wires every part to the view model through
 * bindings, so the page holds no logic of its own beyond one pointer handler. InitializeComponent
 * first adds three brushes to the control's resources, then the styles that read them, then five
 * stacked parts on a three-row grid: title, news strip, bottom bar, and two full-page overlays for
 * the version menu and the welcome screen. Each builder returns a control already placed in its
 * grid row or column, and registers named controls in a shared NameScope that is attached and
 * completed only after all parts exist. Colours mostly come from theme resources bound through
 * BindResource, so they follow the resource values instead of being copied once.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Styling;
using Gml.Launcher.Core.CaldaRio;
using Gml.Launcher.ViewModels.CaldaRio;
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views.CaldaRio.Controls;

namespace Gml.Launcher.Views.CaldaRio;

public partial class HfOverviewView : HfPageView<OverviewPageViewModel, HfOverviewModel>
{
    /// <summary>
    /// Passed as the command parameter of the "open on site" link in the empty-news ticket, so that
    /// link always opens this one page whatever news is loaded.
    /// </summary>
    private const string NewsUrl = "https://www.harbor-news.example/novosti/";

    /// <summary>
    /// Order matters here: the three brushes must be in Resources before AddStyles and
    /// BuildBottomBar, because both read them with the indexer at build time and would throw on a
    /// missing key. Children added later are drawn on top, so the two overlays come last and the
    /// welcome screen covers the version menu. Names are registered into a scope that is only
    /// attached to this control and completed once every part has been built.
    /// </summary>
    private void InitializeComponent()
    {
        // HfOverviewView.axaml holds the welcome column template in Resources.
        AvaloniaXamlLoader.Load(this);
        var nameScope = new NameScope();

        Resources.Add("HfBarBrush", CreateNightBrush());
        Resources.Add("HfGlassBrush", CreateVoidSoftBrush());
        Resources.Add("HfGlassHoverBrush", CreateVoidBrush());

        AddStyles();

        var root = new Grid
        {
            Name = "Root",
            RowDefinitions = new RowDefinitions("*,Auto,Auto")
        };
        nameScope.Register("Root", root);
        Content = root;

        root.Children.Add(BuildTitle());
        root.Children.Add(BuildNews(nameScope));
        root.Children.Add(BuildBottomBar(nameScope));
        root.Children.Add(BuildVersionMenu(nameScope));
        root.Children.Add(BuildWelcome(nameScope));

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// All selectors here act on classes set in the builders below: "card glass" buttons, the three
    /// welcome animation hosts and the "welcome" choice buttons. For equal selectors, a style added
    /// later wins, so each hover or selected style comes after its base style.
    /// </summary>
    private void AddStyles()
    {
        // Reads the brush object once from this control's own resources; the style does not follow
        // later changes to that key.
        Styles.Add(new Style(x => x.OfType<HfButton>().Class("card").Class("glass"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Resources["HfGlassBrush"]) }
        });

        // Same selector plus the pointer-over pseudo-class, so while hovered this background
        // replaces the one set just above.
        Styles.Add(new Style(x => x.OfType<HfButton>().Class("card").Class("glass").Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Resources["HfGlassHoverBrush"]) }
        });

        // Reaches into the button's template and zeroes two properties of the part named
        // PART_Frame, but only for buttons carrying both "card" and "glass".
        Styles.Add(new Style(x => x.OfType<HfButton>().Class("card").Class("glass").Template().OfType<PixelBorder>().Name("PART_Frame"))
        {
            Setters =
            {
                new Setter(PixelBorder.ShadowOffsetProperty, 0d),
                new Setter(PixelBorder.AccentTopProperty, 0d)
            }
        });

        // Fades the welcome backdrop from 0 to its 0.9 opacity over 350 ms. FillMode.Both holds the
        // first keyframe before the start and the last after the end, so the scrim never shows at
        // full strength early and stays translucent when the animation ends.
        Styles.Add(new Style(x => x.OfType<Border>().Class("hf-welcome-scrim"))
        {
            Animations =
            {
                new Animation
                {
                    Duration = TimeSpan.FromMilliseconds(350),
                    Easing = new CubicEaseOut(),
                    FillMode = FillMode.Both,
                    Children =
                    {
                        new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 0d) } },
                        new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 0.9d) } }
                    }
                }
            }
        });

        // Heading block slides down 16 px while fading in: it waits 100 ms, then runs 500 ms, and
        // is settled at 600 ms. The Y keyframes only work because BuildWelcome gives this panel a
        // TranslateTransform as its RenderTransform.
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("hf-welcome-head"))
        {
            Animations =
            {
                new Animation
                {
                    Duration = TimeSpan.FromMilliseconds(500),
                    Delay = TimeSpan.FromMilliseconds(100),
                    Easing = new CubicEaseOut(),
                    FillMode = FillMode.Both,
                    Children =
                    {
                        new KeyFrame
                        {
                            Cue = new Cue(0d),
                            Setters =
                            {
                                new Setter(Visual.OpacityProperty, 0d),
                                new Setter(TranslateTransform.YProperty, -16d)
                            }
                        },
                        new KeyFrame
                        {
                            Cue = new Cue(1d),
                            Setters =
                            {
                                new Setter(Visual.OpacityProperty, 1d),
                                new Setter(TranslateTransform.YProperty, 0d)
                            }
                        }
                    }
                }
            }
        });

        // Footer with the confirm button fades in last: 750 ms delay plus 500 ms, so it finishes
        // at 1250 ms, well after the heading is settled at 600 ms. Because of FillMode.Both it
        // stays invisible during the delay.
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("hf-welcome-go"))
        {
            Animations =
            {
                new Animation
                {
                    Duration = TimeSpan.FromMilliseconds(500),
                    Delay = TimeSpan.FromMilliseconds(750),
                    Easing = new CubicEaseOut(),
                    FillMode = FillMode.Both,
                    Children =
                    {
                        new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 0d) } },
                        new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 1d) } }
                    }
                }
            }
        });

        // The base transform is written as translateY(0px) so that the hovered value
        // translateY(-6px) has the same operation form and the transform transition can blend the
        // two over 180 ms. Background and border brush changes fade over 160 ms.
        Styles.Add(new Style(x => x.OfType<HfButton>().Class("welcome"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("translateY(0px)")),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(180),
                        Easing = new CubicEaseOut()
                    },
                    new BrushTransition
                    {
                        Property = TemplatedControl.BackgroundProperty,
                        Duration = TimeSpan.FromMilliseconds(160)
                    },
                    new BrushTransition
                    {
                        Property = TemplatedControl.BorderBrushProperty,
                        Duration = TimeSpan.FromMilliseconds(160)
                    }
                })
            }
        });

        // A welcome button is lifted 6 px either while hovered or while it carries the "selected"
        // class, so the chosen option stays raised after the pointer leaves.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<HfButton>().Class("welcome").Class(":pointerover"),
            x.OfType<HfButton>().Class("welcome").Class("selected")))
        {
            Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("translateY(-6px)")) }
        });

        // Images with class "shot" inside a welcome button get an explicit scale(1) so the hover
        // zoom below can transition from it over 350 ms.
        Styles.Add(new Style(x => x.OfType<HfButton>().Class("welcome").Descendant().OfType<Image>().Class("shot"))
        {
            Setters =
            {
                new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1)")),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(350),
                        Easing = new CubicEaseOut()
                    }
                })
            }
        });

        // On hover the shot grows to 1.06, so a 280 px wide image would draw about 297 px wide.
        // Being a render transform, this does not change layout.
        Styles.Add(new Style(x => x.OfType<HfButton>().Class("welcome").Class(":pointerover").Descendant().OfType<Image>().Class("shot"))
        {
            Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.06)")) }
        });
    }

    /// <summary>
    /// The title image is 576×108 and sits in a Viewbox that only shrinks it (DownOnly, capped at
    /// 576 wide). On a narrow window it scales down evenly, but it is never blown up past its own
    /// size. High-quality interpolation keeps the shrunken bitmap smooth.
    /// </summary>
    private static Control BuildTitle()
    {
        var title = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://Gml.Launcher/Assets/CaldaRio/Images/Menu/title.png"))),
            Width = 576,
            Height = 108
        };
        RenderOptions.SetBitmapInterpolationMode(title, BitmapInterpolationMode.HighQuality);

        // The -2 top margin pulls the subtitle up against the title image.
        var subtitle = new TextBlock
        {
            Classes = { "hf-px24" },
            Text = "ПИРАТЫ НАД ПЕЛЕНОЙ",
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, -2, 0, 0),
            Effect = CreateTextShadow()
        };
        BindResource(subtitle, TextBlock.ForegroundProperty, "HfTextBrush");

        // No row is set, so the title block stays in row 0, the star row, which takes all height
        // left over by the news and bottom bar rows.
        return new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(168, 0, 168, 8),
            Children =
            {
                new Viewbox
                {
                    StretchDirection = StretchDirection.DownOnly,
                    MaxWidth = 576,
                    Child = title
                },
                subtitle
            }
        };
    }

    /// <summary>
    /// The news list and the empty-state ticket share one fixed 116 px cell. Which one shows is
    /// driven only by Info.HasNews and Info.HasNewsMessage from the view model; this method does not
    /// keep them mutually exclusive. The finished section goes into grid row 1.
    /// </summary>
    private Control BuildNews(INameScope nameScope)
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        header.Children.Add(new TextBlock
        {
            Classes = { "hf-kicker" },
            Text = "НОВОСТИ",
            VerticalAlignment = VerticalAlignment.Center,
            Effect = CreateTextShadow()
        });

        // The -6 right margin lets the "all news" link reach slightly past the header's right
        // edge.
        var allNews = new HfButton
        {
            Classes = { "text" },
            FontSize = 13,
            Margin = new Thickness(0, 0, -6, 0),
            Content = CreateLinkContent("Все новости", "hf-status")
        };
        Grid.SetColumn(allNews, 1);
        allNews.Bind(Button.CommandProperty, new Binding("GoNewsCommand"));
        header.Children.Add(allNews);

        // The -8 side margins let the card row extend 8 px past the section on each side. The item
        // panel and per-card template come from CreateNewsPanel and CreateNewsCard, with each item
        // typed as HfNewsCard.
        var newsRow = new ItemsControl
        {
            Name = "NewsRow",
            Margin = new Thickness(-8, 0, -8, 0),
            ItemsPanel = NewsPanelTemplate,
            ItemTemplate = NewsCardTemplate
        };
        nameScope.Register("NewsRow", newsRow);
        newsRow.Bind(ItemsControl.ItemsSourceProperty, new Binding("Info.News"));
        newsRow.Bind(Visual.IsVisibleProperty, new Binding("Info.HasNews"));

        var emptyText = new TextBlock
        {
            Classes = { "hf-small" },
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        // The message text comes from the view model, so the same ticket can show whatever text
        // Info.NewsMessage holds.
        emptyText.Bind(TextBlock.TextProperty, new Binding("Info.NewsMessage"));

        var openSite = new HfButton
        {
            Classes = { "text", "accent" },
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            CommandParameter = NewsUrl,
            Content = CreateLinkContent("Открыть на сайте", null)
        };
        openSite.Bind(Button.CommandProperty, new Binding("Page.OpenUrlCommand"));

        // At 112 px high and top-aligned inside the 116 px area, the ticket leaves 4 px free below
        // it.
        var emptyTicket = new Border
        {
            Height = 112,
            VerticalAlignment = VerticalAlignment.Top,
            BorderThickness = new Thickness(2),
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 6,
                Children = { emptyText, openSite }
            }
        };
        emptyTicket.Bind(Visual.IsVisibleProperty, new Binding("Info.HasNewsMessage"));
        BindResource(emptyTicket, Border.BackgroundProperty, "HfTicketBrush");
        BindResource(emptyTicket, Border.BorderBrushProperty, "HfLineBrush");

        var newsArea = new Panel
        {
            Height = 116,
            Children = { newsRow, emptyTicket }
        };
        Grid.SetRow(newsArea, 1);

        // MaxWidth 944 keeps the news strip from stretching across wide windows. The 62 px bottom
        // margin keeps it clear of the play area, which rises 40 px above the bottom bar.
        var section = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            MaxWidth = 944,
            Margin = new Thickness(32, 0, 32, 62),
            Children = { header, newsArea }
        };
        Grid.SetRow(section, 1);
        return section;
    }

    /// <summary>
    /// Three layers share one 80 px panel, drawn in order: the bar background, the cloud sprite
    /// above it and the control columns on top. The sprite is not hit-testable, so clicks on it
    /// reach the controls.
    /// </summary>
    private Control BuildBottomBar(INameScope nameScope)
    {
        // The bar brush is read once from this control's resources; its top border colour, by
        // contrast, follows the resource through BindResource.
        var bar = new Border
        {
            Background = Resources["HfBarBrush"] as IBrush,
            BorderThickness = new Thickness(0, 2, 0, 0)
        };
        BindResource(bar, Border.BorderBrushProperty, "HfNightBrush");

        var clouds = new HfSprite
        {
            Source = "cloud.png",
            Frames = 6,
            Scale = 2,
            FrameMs = 450,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -16, 0, 0)
        };

        // With "*,Auto,*" the two side columns always get equal width, so the play area in the
        // Auto column stays centred whatever the widths of the version button and the server
        // status.
        var columns = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            Margin = new Thickness(24, 0, 24, 0)
        };
        columns.Children.Add(BuildVersionButton(nameScope));
        columns.Children.Add(BuildPlayArea(nameScope));
        columns.Children.Add(BuildServerStatus());

        var panel = new Panel
        {
            Height = 80,
            Children = { bar, clouds, columns }
        };
        Grid.SetRow(panel, 2);
        return panel;
    }

    /// <summary>
    /// Left-hand picker button. It shows one of two caption lines above the selected version name,
    /// and one of two arrow icons. The "!" prefix in a binding path negates the bool, so each pair
    /// is driven by a single flag and exactly one member of each pair is visible.
    /// </summary>
    private static Control BuildVersionButton(INameScope nameScope)
    {
        var recommended = new TextBlock { Text = "Подобрано для твоего ПК", FontSize = 11 };
        BindResource(recommended, TextBlock.ForegroundProperty, "HfBrassBrush");
        recommended.Bind(Visual.IsVisibleProperty, new Binding("Picker.CurrentIsAdvised"));

        var caption = new TextBlock { Text = "Версия игры", FontSize = 11 };
        BindResource(caption, TextBlock.ForegroundProperty, "HfMutedBrush");
        caption.Bind(Visual.IsVisibleProperty, new Binding("!Picker.CurrentIsAdvised"));

        var selected = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold };
        selected.Bind(TextBlock.TextProperty, new Binding("Picker.CurrentTitle"));
        BindResource(selected, TextBlock.ForegroundProperty, "HfTextBrush");

        // Both icons share grid column 1 and overlap; IsOpen decides which one is drawn.
        var lessIcon = new PixelIcon
        {
            Kind = "less",
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(lessIcon, 1);
        lessIcon.Bind(Visual.IsVisibleProperty, new Binding("!Picker.IsOpen"));

        var moreIcon = new PixelIcon
        {
            Kind = "more",
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(moreIcon, 1);
        moreIcon.Bind(Visual.IsVisibleProperty, new Binding("Picker.IsOpen"));

        var button = new HfButton
        {
            Name = "VersionButton",
            Classes = { "picker" },
            MinWidth = 196,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel { Spacing = 1, Children = { recommended, caption, selected } },
                    lessIcon,
                    moreIcon
                }
            }
        };
        nameScope.Register("VersionButton", button);
        // Adds or removes the "open" style class as IsOpen changes, so styles can restyle the
        // button while the menu built in BuildVersionMenu is showing.
        button.BindClass("open", new Binding("Picker.IsOpen"), null);
        button.Bind(Button.CommandProperty, new Binding("Picker.ToggleCommand"));
        button.Bind(Visual.IsVisibleProperty, new Binding("Picker.HasVersions"));
        button.Bind(ToolTip.TipProperty, new Binding("Picker.Hint"));
        return button;
    }

    /// <summary>
    /// The play button and the progress meter overlap in the same 320×64 panel. The idle hint and
    /// the status line overlap in the 18 px line below it. IsIdle and IsBusy from the view model
    /// choose which of each pair is visible. CanPlay only enables or disables the button and does
    /// not hide it.
    /// </summary>
    private static Control BuildPlayArea(INameScope nameScope)
    {
        var play = new HfButton
        {
            Name = "PlayButton",
            Classes = { "sign", "narrow" },
            Content = "ИГРАТЬ"
        };
        nameScope.Register("PlayButton", play);
        play.Bind(Button.CommandProperty, new Binding("Page.PlayCommand"));
        play.Bind(InputElement.IsEnabledProperty, new Binding("CanPlay"));
        play.Bind(Visual.IsVisibleProperty, new Binding("IsIdle"));

        // The 250 ms DoubleTransition animates each new Progress value, so jumps such as 40 to 70
        // slide instead of snapping.
        var meter = new HfSignMeter
        {
            IsNarrow = true,
            Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = HfSignMeter.ValueProperty,
                    Duration = TimeSpan.FromMilliseconds(250)
                }
            }
        };
        meter.Bind(HfSignMeter.ValueProperty, new Binding("MeterValue"));
        meter.Bind(HfSignMeter.IsIndeterminateProperty, new Binding("MeterIndeterminate"));

        var progressText = new TextBlock
        {
            Classes = { "hf-px32" },
            Foreground = new ImmutableSolidColorBrush(0xFFFFE9A8),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4),
            Effect = CreateTextShadow()
        };
        progressText.Bind(TextBlock.TextProperty, new Binding("SignLabel"));

        var progress = new Panel { Children = { meter, progressText } };
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));

        var hint = new TextBlock
        {
            Text = "Сразу на сервер",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(hint, TextBlock.ForegroundProperty, "HfMutedBrush");
        hint.Bind(Visual.IsVisibleProperty, new Binding("IsIdle"));

        var status = new TextBlock
        {
            Classes = { "hf-status" },
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };
        // NoWrap keeps long status text on a single line so it cannot overflow the fixed 18 px
        // row.
        status.Bind(TextBlock.TextProperty, new Binding("StepLine"));
        status.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));

        // Top-aligned with a -40 top margin, the area's top edge sits 40 px above the bar, so the
        // 64 px sign straddles the bar's top border.
        var area = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -40, 0, 0),
            Spacing = 10,
            Children =
            {
                new Panel { Width = 320, Height = 64, Children = { play, progress } },
                new Panel { Height = 18, Children = { hint, status } }
            }
        };
        Grid.SetColumn(area, 1);
        return area;
    }

    /// <summary>
    /// Right-hand column for server information: the dot-and-text status line, always shown, and
    /// the pelena line, shown by Info.HasPelena.
    /// </summary>
    private static Control BuildServerStatus()
    {
        var dot = new HfStatusDot { VerticalAlignment = VerticalAlignment.Center };
        dot.Bind(HfStatusDot.StateProperty, new Binding("Info.Dot"));

        var serverText = new TextBlock
        {
            Classes = { "hf-status" },
            VerticalAlignment = VerticalAlignment.Center
        };
        serverText.Bind(TextBlock.TextProperty, new Binding("Info.StatusLine"));

        var serverLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { dot, serverText }
        };

        var players = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        players.Bind(TextBlock.TextProperty, new Binding("Info.PelenaShort"));
        BindResource(players, TextBlock.ForegroundProperty, "HfMutedBrush");
        players.Bind(Visual.IsVisibleProperty, new Binding("Info.HasPelena"));

        var column = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
            Children = { serverLine, players }
        };
        Grid.SetColumn(column, 2);
        return column;
    }

    /// <summary>
    /// Full-page overlay spanning all three grid rows, shown only while Picker.IsOpen is
    /// true. Presses anywhere outside the menu land on the dismiss layer.
    /// </summary>
    private Control BuildVersionMenu(INameScope nameScope)
    {
        // A fully transparent brush (alpha 0) instead of no background, because in Avalonia a
        // Border without a background is not hit-tested and would not receive pointer presses.
        var dismiss = new Border
        {
            Name = "Dismiss",
            Background = new ImmutableSolidColorBrush(0x00FFFFFF)
        };
        nameScope.Register("Dismiss", dismiss);
        dismiss.PointerPressed += OnDismiss;

        // Margins of 6, 6, -6, -6 keep the shadow the same size as the frame but shift it 6 px
        // right and down, giving a hard offset shadow at 70% opacity behind the frame.
        var shadow = new Border
        {
            Margin = new Thickness(6, 6, -6, -6),
            Opacity = 0.7
        };
        BindResource(shadow, Border.BackgroundProperty, "HfVoidBrush");

        var heading = new TextBlock
        {
            Classes = { "hf-kicker" },
            FontSize = 16,
            Text = "ВЕРСИЯ ИГРЫ",
            Margin = new Thickness(12, 8, 12, 6)
        };

        // Options come from Picker.Versions, each an HfProfileCard built by OptionTemplate
        // inside the panel from VersionsPanelTemplate.
        var options = new ItemsControl
        {
            ItemsPanel = VersionsPanelTemplate,
            ItemTemplate = OptionTemplate
        };
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding("Picker.Versions"));

        var frame = new Border
        {
            BorderThickness = new Thickness(2),
            Padding = new Thickness(4),
            Child = new StackPanel { Spacing = 2, Children = { heading, options } }
        };
        BindResource(frame, Border.BackgroundProperty, "HfNightBrush");
        BindResource(frame, Border.BorderBrushProperty, "HfLineStrongBrush");

        // The 24 px left margin matches the bottom bar's column margin, so the menu lines up with
        // the version button. Its bottom edge sits 70 px above the page bottom, inside the 80 px
        // bar.
        var menu = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(24, 0, 0, 70),
            Width = 320,
            Children = { shadow, frame }
        };

        // The menu is added after the dismiss layer and so draws over it. Presses on the menu are
        // hit-tested on the menu and bubble up through the overlay, never reaching its sibling
        // dismiss layer.
        var overlay = new Panel { Children = { dismiss, menu } };
        Grid.SetRow(overlay, 0);
        Grid.SetRowSpan(overlay, 3);
        overlay.Bind(Visual.IsVisibleProperty, new Binding("Picker.IsOpen"));
        return overlay;
    }

    /// <summary>
    /// First-run overlay over the whole page, shown while Welcome.IsOpen is true. A backdrop
    /// sits under a scroll viewer holding the heading block, the option columns and the confirm
    /// footer; their style classes start the staged animations defined in AddStyles.
    /// </summary>
    private Control BuildWelcome(INameScope nameScope)
    {
        var scrim = new Border
        {
            Classes = { "hf-welcome-scrim" },
            Opacity = 0.9
        };
        BindResource(scrim, Border.BackgroundProperty, "HfVoidBrush");

        var heading = new TextBlock
        {
            Classes = { "hf-px32" },
            Text = "ДАВАЙ НАСТРОИМ ЛАУНЧЕР ПОД ТЕБЯ",
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Effect = CreateTextShadow()
        };
        BindResource(heading, TextBlock.ForegroundProperty, "HfTextBrush");

        var intro = new TextBlock
        {
            Text = "Выбери, как будет выглядеть игра. На картинках одно и то же место в трёх версиях.",
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        BindResource(intro, TextBlock.ForegroundProperty, "HfMutedBrush");

        var hint = new TextBlock
        {
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        hint.Bind(TextBlock.TextProperty, new Binding("Welcome.PcLine"));
        BindResource(hint, TextBlock.ForegroundProperty, "HfBrassBrush");
        hint.Bind(Visual.IsVisibleProperty, new Binding("Welcome.HasPcLine"));

        // The TranslateTransform set here is the object the hf-welcome-head animation moves by its
        // Y value.
        var head = new StackPanel
        {
            Classes = { "hf-welcome-head" },
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            RenderTransform = new TranslateTransform(),
            Children = { heading, intro, hint }
        };

        // Option columns come from Welcome.Columns, each an HfWelcomeColumn built by the
        // HfWelcomeColumn template of HfOverviewView.axaml.
        var columns = new ItemsControl
        {
            ItemsPanel = OptionsPanelTemplate,
            ItemTemplate = (IDataTemplate)Resources["HfWelcomeColumn"]!
        };
        columns.Bind(ItemsControl.ItemsSourceProperty, new Binding("Welcome.Columns"));

        var go = new HfButton
        {
            Name = "WelcomeGo",
            Classes = { "sign", "narrow" },
            Width = 320,
            Height = 64,
            Content = "ПОЕХАЛИ"
        };
        nameScope.Register("WelcomeGo", go);
        go.Bind(Button.CommandProperty, new Binding("Welcome.GoCommand"));

        var note = new TextBlock
        {
            Text = "Поменять можно в любой момент в Настройках",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(note, TextBlock.ForegroundProperty, "HfMutedBrush");

        var footer = new StackPanel
        {
            Classes = { "hf-welcome-go" },
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { go, note }
        };

        // Horizontal scrolling is disabled so content is measured to the viewer's width and
        // wrapped text wraps. Vertical scrolling turns on only when the content is taller than the
        // window.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(28, 20, 28, 20),
                Spacing = 18,
                MaxWidth = 940,
                Children = { head, columns, footer }
            }
        };

        // Spans all three rows and is added last in InitializeComponent, so when visible it covers
        // everything, including an open version menu.
        var overlay = new Panel { Children = { scrim, scroll } };
        Grid.SetRow(overlay, 0);
        Grid.SetRowSpan(overlay, 3);
        overlay.Bind(Visual.IsVisibleProperty, new Binding("Welcome.IsOpen"));
        return overlay;
    }

    /// <summary>
    /// Builds a label followed by an arrow icon. The style class is added only when one is given:
    /// the "all news" link passes "hf-status", while the "open on site" link passes null and keeps
    /// its default text look.
    /// </summary>
    private static StackPanel CreateLinkContent(string text, string? textClass)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (textClass != null)
        {
            label.Classes.Add(textClass);
        }

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                label,
                new PixelIcon { Kind = "arrow", VerticalAlignment = VerticalAlignment.Center }
            }
        };
    }

    /// <summary>
    /// Blur radius 0 at full opacity gives a hard-edged copy of the glyphs 2 px right and 2 px
    /// down. Each call returns a new effect instance, one per text element.
    /// </summary>
    private static DropShadowEffect CreateTextShadow()
    {
        return new DropShadowEffect
        {
            OffsetX = 2,
            OffsetY = 2,
            BlurRadius = 0,
            Opacity = 1,
            Color = Color.FromUInt32(0xFF080511)
        };
    }

    /// <summary>
    /// Binds to the resource observable instead of reading the value once. The target picks up the
    /// key as soon as it can resolve it through its ancestors, and updates whenever that resource's
    /// value changes.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
