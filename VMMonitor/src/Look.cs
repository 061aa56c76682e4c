/*
 * Builds the app's dark controls in code: labels, buttons, filter chips and bordered cards, all
 * coloured from hex constants through frozen brushes from Aureolin.Brush. Enter and Breathe
 * animate an existing element and do nothing when the system turns client-area animation off.
 * DarkFrame works on the window's native handle, so call it before the window is shown.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VMMonitor {
    static class Look {
        public const string Paper="#F2F1E9";
        public const string Muted="#A4A69C";
        public const string Accent="#FDEE00";
        public const string Blue="#ABCEEB";
        public const string Gold="#FFC38D";
        public const string Red="#FFA89A";
        public const string Card="#171816";
        public const string Base="#101110";

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd,int attr,ref int val,int size);

        /// <summary>
        /// Returns a new frozen brush on every call; a colour string the converter cannot parse
        /// makes it throw.
        /// </summary>
        public static SolidColorBrush Brush(string color){return Aureolin.Brush(color);}
        public static TextBlock Label(string text,double size=14,string color=Paper,bool bold=false){
            return new TextBlock{Text=text,FontSize=size,Foreground=Brush(color),
                FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal};
        }
        /// <summary>
        /// The action runs on each click and must not be null. The text also becomes the automation
        /// name, so screen readers announce it.
        /// </summary>
        public static Button Button(string text,Action action,bool selected=false){
            var b=new Button{Content=text,HorizontalContentAlignment=HorizontalAlignment.Center};
            if(selected){
                b.Background=Brush(Accent); b.Foreground=Brush(Aureolin.Ink); b.BorderBrush=Brush(Accent);
            }
            b.Click+=(s,e)=>action();
            AutomationProperties.SetName(b,text);
            return b;
        }
        // Filter chip: a Button (so it is keyboard focusable) with selection
        // shown by fill plus a border, not colour alone.
        public static Button Filter(string text,Action action,bool active){
            // Starts from an unselected Button and then overrides its colours, so the chip's look
            // depends only on active.
            var b=Button(text,action);
            b.Padding=new Thickness(11,6,11,6);
            b.Margin=new Thickness(0,0,4,4);
            b.FontSize=13;
            b.Background=Brush(active?Aureolin.Selected:Card);
            b.Foreground=Brush(active?Accent:Paper);
            b.BorderBrush=Brush(active?Aureolin.SelectedEdge:Aureolin.Line);
            // Only the active chip gets an item status, which gives assistive tools a cue beyond
            // the fill.
            if(active) AutomationProperties.SetItemStatus(b,"Выбрано");
            return b;
        }
        public static Border Box(UIElement child,int pad=20){
            return new Border{Child=child,Padding=new Thickness(pad),Background=Brush(Card),
                BorderBrush=Brush(Aureolin.Line),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(9),
                Margin=new Thickness(0,0,0,12)};
        }
        /// <summary>
        /// The element starts 4 px low at 0.86 opacity and eases to rest over 160 ms.
        /// FillBehavior.Stop removes both animations when they end, and the end values equal the
        /// resting ones, so nothing jumps.
        /// </summary>
        public static void Enter(FrameworkElement el){
            if(!SystemParameters.ClientAreaAnimation)return;
            var t=new TranslateTransform();
            // This replaces any RenderTransform the element already had.
            el.RenderTransform=t;
            t.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(4,0,TimeSpan.FromMilliseconds(160)){FillBehavior=FillBehavior.Stop,
                    EasingFunction=new QuadraticEase{EasingMode=EasingMode.EaseOut}});
            el.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0.86,1,TimeSpan.FromMilliseconds(160)){FillBehavior=FillBehavior.Stop});
        }
        // Breathing dot for "live".
        public static void Breathe(FrameworkElement el){
            if(!SystemParameters.ClientAreaAnimation)return;
            // Rising from 0.5 to 1 takes 2.1 s and falling back takes another 2.1 s, so each
            // breath lasts 4.2 s.
            el.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0.5,1,TimeSpan.FromSeconds(2.1)){AutoReverse=true,
                    RepeatBehavior=RepeatBehavior.Forever});
        }
        public static void DarkFrame(Window w){
            // The handle exists only from SourceInitialized on; if this is called after that event
            // has fired, the attribute is never set.
            w.SourceInitialized+=(s,e)=>{
                int v=1;
                DwmSetWindowAttribute(new WindowInteropHelper(w).Handle,20,ref v,4);
            };
        }
    }
}
