/*
 * Holds the brand colours and fonts and draws the brand sign. Brush turns hex into frozen brushes,
 * DrawSign renders the sign once, and Wordmark places that shared image beside the names.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VMMonitor {
    // Aureolin brand tokens and reusable parts.
    static class Aureolin {
        public const string Accent="#FDEE00";
        public const string Ink="#1B1D19";
        public const string Base="#101110";
        public const string Surface="#171816";
        public const string Line="#333430";
        public const string Paper="#F2F1E9";
        public const string Muted="#A4A69C";
        public const string Selected="#292A20";
        public const string SelectedEdge="#595936";

        /// <summary>
        /// The comma-separated names act as a fallback list: the second face is used wherever the
        /// first is not installed.
        /// </summary>
        public static readonly FontFamily Sans=new FontFamily("Inter, Segoe UI");
        public static readonly FontFamily Mono=new FontFamily("Cascadia Mono, Consolas");

        // Frozen: the geometry is constant, so keep one instance for all windows.
        static readonly DrawingImage Sign=DrawSign();

        public static SolidColorBrush Brush(string value){
            var brush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
            // A frozen brush is read-only and can be shared across threads.
            brush.Freeze();
            return brush;
        }

        static DrawingImage DrawSign(){
            var group=new DrawingGroup();
            using(var c=group.Open()){
                // Draws a 36 by 36 accent square with 9 px corners, which the 32 by 32 Image
                // scales down.
                c.DrawRoundedRectangle(Brush(Accent),null,new Rect(0,0,36,36),9,9);
                c.PushTransform(new TranslateTransform(2.5,4));
                // F0 selects the even-odd fill rule, so the small triangle subpath is cut out as a
                // hole.
                c.DrawGeometry(Brush("#171815"),null,Geometry.Parse(
                    "F0 M3,24 L12.6,3 h5.8 L28,24 h-6.4 l-1.7,-4.2 H11 L9.2,24 H3 Z M13,14.9 h5 L15.5,8.7 Z"));
                c.Pop();
            }
            var image=new DrawingImage(group);
            image.Freeze();
            return image;
        }

        // Horizontal lockup: sign, Aureolin, divider, product name.
        public static StackPanel Wordmark(string product){
            var panel=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
            panel.Children.Add(new Image{Width=32,Height=32,Source=Sign,Margin=new Thickness(0,0,10,0)});
            // Only this exact, case-sensitive text gets the sign and name alone. Any other product
            // gets the full lockup.
            if(product=="VM monitoring"){
                panel.Children.Add(new TextBlock{Text=product,FontFamily=Sans,FontWeight=FontWeights.SemiBold,
                    FontSize=22,Foreground=Brush(Paper),VerticalAlignment=VerticalAlignment.Center});
                return panel;
            }
            panel.Children.Add(new TextBlock{Text="Aureolin",FontFamily=Sans,FontWeight=FontWeights.SemiBold,
                FontSize=22,Foreground=Brush(Paper),VerticalAlignment=VerticalAlignment.Center});
            // A 1 px divider with 16 px of space on each side.
            panel.Children.Add(new Border{Width=1,Height=19,Background=Brush(Line),Margin=new Thickness(16,0,16,0)});
            panel.Children.Add(new TextBlock{Text=product,FontFamily=Sans,FontSize=14,
                Foreground=Brush(Muted),VerticalAlignment=VerticalAlignment.Center});
            return panel;
        }
    }
}
