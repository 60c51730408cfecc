/*
 * Builds WPF vector logos for cloud providers from SVG path data. Create wraps the result of
 * Drawing in a non-interactive Image that scales uniformly. Drawing hands off the Nas case to
 * FloSyncStorageIcons and builds one frozen DrawingImage per other provider, kept in a locked
 * cache and shared afterward. Google Drive uses six solid-colour paths, and every other provider
 * gets the three gradient OneDrive layers. Each path passes through Normalize before
 * Geometry.Parse.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.FloSync.Services;
namespace Syderio.Modules.FloSync.Views; static class FloSyncLogos { static readonly (string Path,string Color)[] GoogleDrive = [("m6.6 66.85 3.85 6.65c.8 1.4 1.95 2.5 3.3 3.3l13.75-23.8h-27.5c0 1.55.4 3.1 1.2 4.5z","#0066da"),("m43.65 25-13.75-23.8c-1.35.8-2.5 1.9-3.3 3.3l-25.4 44a9.06 9.06 0 0 0 -1.2 4.5h27.5z","#00ac47"),("m73.55 76.8c1.35-.8 2.5-1.9 3.3-3.3l1.6-2.75 7.65-13.25c.8-1.4 1.2-2.95 1.2-4.5h-27.502l5.852 11.5z","#ea4335"),("m43.65 25 13.75-23.8c-1.35-.8-2.9-1.2-4.5-1.2h-18.5c-1.6 0-3.15.45-4.5 1.2z","#00832d"),("m59.8 53h-32.3l-13.75 23.8c1.35.8 2.9 1.2 4.5 1.2h50.8c1.6 0 3.15-.45 4.5-1.2z","#2684fc"),("m73.4 26.5-12.7-22c-.8-1.4-1.95-2.5-3.3-3.3l-13.75 23.8 16.15 28h27.45c0-1.55-.4-3.1-1.2-4.5z","#ffba00")];
 /// <summary>
 /// The three OneDrive layers are added back, middle, front, so each later layer paints over the
 /// earlier ones.
 /// </summary>
 const string OneDriveBack = "M 215.078125 205.089844 C 116.011719 205.09375 41.957031 286.1875 36.382812 376.527344 C 39.835938 395.992188 51.175781 434.429688 68.941406 432.457031 C 91.144531 429.988281 147.066406 432.457031 194.765625 346.105469 C 229.609375 283.027344 301.285156 205.085938 215.078125 205.089844 Z";
 const string OneDriveMiddle = "M 192.171875 238.8125 C 158.871094 291.535156 114.042969 367.085938 98.914062 390.859375 C 80.929688 419.121094 33.304688 407.113281 37.25 366.609375 C 36.863281 369.894531 36.5625 373.210938 36.355469 376.546875 C 29.84375 481.933594 113.398438 569.453125 217.375 569.453125 C 331.96875 569.453125 605.269531 426.671875 577.609375 283.609375 C 548.457031 199.519531 466.523438 139.203125 373.664062 139.203125 C 280.808594 139.203125 221.296875 192.699219 192.171875 238.8125 Z";
 const string OneDriveFront = "M 215.699219 569.496094 C 215.699219 569.496094 489.320312 570.035156 535.734375 570.035156 C 619.960938 570.035156 684 501.273438 684 421.03125 C 684 340.789062 618.671875 272.445312 535.734375 272.445312 C 452.792969 272.445312 405.027344 334.492188 369.152344 402.226562 C 327.117188 481.59375 273.488281 568.546875 215.699219 569.496094 Z";
 /// <summary>
 /// The cache never holds Nas. Token matches a single command letter or a signed number with an
 /// optional fraction and exponent, so "-23.8h-27.5" yields "-23.8", "h", "-27.5".
 /// </summary>
 static readonly Dictionary<CloudProvider,DrawingImage> Cache=[]; static readonly Regex Token=new(@"[MmLlHhVvCcSsQqTtAaZz]|[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?",RegexOptions.Compiled);
 /// <summary>
 /// Each call returns a new Image but reuses the cached source, and hit testing is off so input
 /// reaches the parent element.
 /// </summary>
 public static FrameworkElement Create(CloudProvider provider,double width,double height){var image=new Image{Source=Drawing(provider),Width=width,Height=height,Stretch=Stretch.Uniform,SnapsToDevicePixels=false,IsHitTestVisible=false};RenderOptions.SetBitmapScalingMode(image,BitmapScalingMode.Fant);return image;}
 /// <summary>
 /// The lock keeps the lookup and insert atomic. The transparent Bounds rectangle sets the
 /// drawing's extent: here 35.98+648.03=684.01 wide and 139.2+430.85=570.05 tall, just enclosing
 /// the OneDrive paths.
 /// </summary>
 public static DrawingImage Drawing(CloudProvider provider){if(provider==CloudProvider.Nas)return FloSyncStorageIcons.Nas();lock(Cache){if(Cache.TryGetValue(provider,out var cached))return cached;var group=new DrawingGroup();if(provider==CloudProvider.GoogleDrive){foreach(var (path,color) in GoogleDrive)group.Children.Add(Shape(path,Solid(color)));group.Children.Add(Bounds(0,0,87.3,78));}else{group.Children.Add(Shape(OneDriveBack,Gradient("#4F95FF","#0A3AB8",.1,0,.8,1)));group.Children.Add(Shape(OneDriveMiddle,Gradient("#2DC4FF","#1C86FF",.75,0,.25,1)));group.Children.Add(Shape(OneDriveFront,Gradient("#00BBFF","#0085FF",.5,0,.5,1)));group.Children.Add(Bounds(35.98,139.2,648.03,430.85));}return Cache[provider]=Freeze(new DrawingImage(Freeze(group)));}}
 /// <summary>
 /// A null pen means the shape is filled only, never stroked.
 /// </summary>
 static GeometryDrawing Shape(string svgPath,Brush fill)=>new(fill,null,Freeze(Geometry.Parse(Normalize(svgPath))));
 static GeometryDrawing Bounds(double x,double y,double w,double h)=>new(Brushes.Transparent,null,Freeze(new RectangleGeometry(new Rect(x,y,w,h))));
 /// <summary>
 /// Gradient endpoints are fractions of each shape's bounding box, so (.5,0) to (.5,1) runs top to
 /// bottom.
 /// </summary>
 static Brush Solid(string hex)=>Freeze(new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex))); static Brush Gradient(string from,string to,double x1,double y1,double x2,double y2)=>Freeze(new LinearGradientBrush((Color)ColorConverter.ConvertFromString(from),(Color)ColorConverter.ConvertFromString(to),new(x1,y1),new(x2,y2)));
 static T Freeze<T>(T freezable) where T:Freezable{freezable.Freeze();return freezable;}
 /// <summary>
 /// Unmatched characters such as commas are dropped, and numbers are reformatted with invariant
 /// culture, so "c.8 1.4" becomes "c 0.8 1.4".
 /// </summary>
 internal static string Normalize(string svgPath){var values=new List<string>();foreach(Match m in Token.Matches(svgPath))values.Add(char.IsLetter(m.Value[0])?m.Value:double.Parse(m.Value,CultureInfo.InvariantCulture).ToString("R",CultureInfo.InvariantCulture));return string.Join(" ",values);} }
