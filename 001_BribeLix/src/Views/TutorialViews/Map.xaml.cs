/*
 * Shows a popup with a heading, a floor map in a web view, and buttons to switch maps or close.
 * SwitchMapClicked reads the heading's text to tell which map is shown, then swaps the view at
 * index 1 of stacklayout. Only the Close button pops the page. App.CloseAppAfterBackButton is set
 * to true on appearing and to false before closing.
 */
using System;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BribeLix.Models;
using Xamarin.Essentials;

namespace BribeLix.Views.TutorialViews
{
    public partial class Map : PopupPage
    {
        Label Text;
        MapWebView webview;
        Button SwitchMapButton;
        Button CloseButton;
        StackLayout stacklayout;

        /// <summary>
        /// The floor maps of wing 2A and 2C. The map art is not part of this code, so both are
        /// blank placeholder maps.
        /// </summary>
        readonly WebViewSource ASource = new HtmlWebViewSource { Html = "<html><body>2A Long Wing</body></html>" };
        readonly WebViewSource CSource = new HtmlWebViewSource { Html = "<html><body>2C Short Wing</body></html>" };

        public Map()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returning true marks the back press as handled, so the popup stays open.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// Returning false keeps the popup open when the area outside it is tapped.
        /// </summary>
        protected override bool OnBackgroundClicked()
        {
            return false;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            App.CloseAppAfterBackButton = true;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Keeps a 1400 by 969 ratio: a 700-wide view asks for 484.5.
            webview.HeightRequest = (webview.Width / 1400) * 969;
            // The first pass loads map 2A; a switched map keeps its own.
            webview.Source = webview.Source ?? ASource;
        }

        async void CloseClicked(object sender, EventArgs e)
        {
            App.CloseAppAfterBackButton = false;
            await PopupNavigation.Instance.PopAsync();
        }

        /// <summary>
        /// Builds a fresh MapWebView with the current size and puts it between the heading and the
        /// button row.
        /// </summary>
        void SwitchMapClicked(object sender, EventArgs e)
        {
            double width = webview.Width;
            double height = webview.Height;

            if (Text.Text == "2A Long Wing")
            {
                Text.Text = "2C Short Wing";
                stacklayout.Children[1] = webview = new MapWebView
                {
                    HeightRequest = height,
                    WidthRequest = width,
                    Source = CSource
                };
                SwitchMapButton.Text = "Show 2A";
            }
            else
            {
                Text.Text = "2A Long Wing";
                stacklayout.Children[1] = webview = new MapWebView
                {
                    HeightRequest = height,
                    WidthRequest = width,
                    Source = ASource
                };
                SwitchMapButton.Text = "Show 2C";
            }
        }

        void InitializeComponent()
        {
            Animation = new ScaleAnimation
            {
                PositionIn = MoveAnimationOptions.Center,
                PositionOut = MoveAnimationOptions.Center,
                ScaleIn = 1.2,
                ScaleOut = 0.8,
                DurationIn = 400,
                DurationOut = 300,
                EasingIn = Easing.SinOut,
                EasingOut = Easing.SinIn,
                HasBackgroundAnimation = true
            };

            Text = new Label
            {
                StyleId = "Text",
                TextColor = Color.Black,
                Margin = new Thickness(10),
                Text = "2A Long Wing",
                FontAttributes = FontAttributes.Bold,
                FontSize = 20,
                HorizontalTextAlignment = TextAlignment.Center,
                BackgroundColor = Color.White
            };

            webview = new MapWebView
            {
                StyleId = "webview",
                WidthRequest = 700
            };

            SwitchMapButton = new Button
            {
                StyleId = "SwitchMapButton",
                Text = "Show 2C",
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Margin = new Thickness(10),
                Padding = new Thickness(10, 0, 10, 0)
            };
            SwitchMapButton.Clicked += SwitchMapClicked;

            CloseButton = new Button
            {
                StyleId = "CloseButton",
                Text = "Close",
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Margin = new Thickness(10),
                Padding = new Thickness(10, 0, 10, 0)
            };
            CloseButton.Clicked += CloseClicked;

            StackLayout buttonLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.White
            };
            buttonLayout.Children.Add(SwitchMapButton);
            buttonLayout.Children.Add(CloseButton);

            stacklayout = new StackLayout
            {
                StyleId = "stacklayout"
            };
            stacklayout.Children.Add(Text);
            stacklayout.Children.Add(webview);
            stacklayout.Children.Add(buttonLayout);

            Content = new Frame
            {
                CornerRadius = 10,
                OutlineColor = Color.Transparent,
                Margin = new Thickness(10),
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 700,
                Content = new ScrollView
                {
                    Content = stacklayout
                }
            };
        }
    }
}
