/*
 * Draws the sync ring as a WPF canvas of computers, clouds and phones, joined by faint, lit and
 * paused lines, with labels on them. Update stores the model and runs SyncNodes, which creates,
 * refreshes and removes one element tree per PC, cloud and phone. It then runs Relayout, which
 * computes a layout through FloSyncRingLayout.Compute. RenderLayout places the nodes and builds a
 * RingScene, and each Apply method reconciles one kind of shape against the scene by marking,
 * updating and sweeping. When the structure changes, a per-frame CompositionTarget.Rendering
 * handler blends the shown layout toward the target layout. The internal members expose the drawn
 * state and simulate clicks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Syderio.Modules.FloSync.Services;
using Path = System.Windows.Shapes.Path;

namespace Syderio.Modules.FloSync.Views;

/// <summary>The sync ring: every piece that is static between two frames is reused instead
/// of torn down and rebuilt.
///
/// <para>Nodes, faint lines, lit lines, paused lines and labels are kept in dictionaries
/// keyed like the scene and updated in place. A path gets a new geometry only when its
/// signature changes, because every new geometry is a freezable the render thread must read.</para>
///
/// <para>A change in the ring's structure morphs from the shown layout to the new one, frame
/// by frame, while the ring is visible.</para>
/// </summary>
internal sealed class FloSyncRingView : Canvas
{
  /// <summary>
  /// The dots are stroked this thick in pixels. Dash lengths are multiples of the stroke thickness,
  /// so one dash period is 2.5 × 4 = 10 px along the path.
  /// </summary>
  private const double DotThickness = 4;
  private const double DotPeriodUnits = 2.5;
  /// <summary>
  /// The arrow head's length back from the path end and its half-width, in pixels, as used by
  /// MakeArrow.
  /// </summary>
  private const double ArrowLength = 7;
  private const double ArrowHalf = 4.5;
  /// <summary>
  /// Hint text added to node tooltips: the right-click hint only when CanOpenAccess allows the
  /// target, the click hint on every PC.
  /// </summary>
  private const string RightClickHint = "Right-click to choose its folders.";
  private const string ClickHint = "Click to see its version and problems.";

  /// <summary>
  /// Every brush is created once and frozen, so elements can share it. ApplyStyle can also compare
  /// strokes by reference against these instances.
  /// </summary>
  private static readonly Brush Ink = Frozen("#FFFFFF", 1), Grey = Frozen("#9CA3AF", 1),
      Purple = Frozen("#7C3AED", 1), PurpleDark = Frozen("#5B21B6", 1), PurpleSoft = Frozen("#3B2F6B", 1),
      PurpleText = Frozen("#C4B5FD", 1), BaseLit = Frozen("#8B5CF6", 0.55), Idle = Frozen("#4B4B66", 1),
      Green = Frozen("#34D399", 1), LightGrey = Frozen("#6B7280", 1), Red = Frozen("#F87171", 1),
      LabelBack = Frozen("#E62A2A3E", 1), Tile = Frozen("#3A3A5E", 1), CardBack = Frozen("#2A2A3E", 1),
      Clear = Brushes.Transparent,
      // Paused: a dashed red line, a red-stroked disc and a red bolt.
      PausedRed = Frozen("#F87171", 1), PausedRedSoft = Frozen("#F87171", 0.75), PausedDots = Frozen("#FCA5A5", 1);
  /// <summary>
  /// Dash pattern of 4 on and 2.7 off, in units of stroke thickness: at 1.5 px a paused line shows
  /// 6 px dashes with about 4 px gaps.
  /// </summary>
  private static readonly DoubleCollection PausedDash = MakePausedDash();
  private static DoubleCollection MakePausedDash() { var d = new DoubleCollection(); d.Add(4); d.Add(2.7); d.Freeze(); return d; }
  private static readonly Geometry BoltShape = MakeBolt();
  private static readonly DoubleCollection DotDash = MakeDash();

  /// <summary>
  /// Parses a hex colour string with ColorConverter, sets the brush opacity, and freezes the brush
  /// so it can be shared and read by the render thread.
  /// </summary>
  private static Brush Frozen(string hex, double opacity = 1)
  {
    var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)) { Opacity = opacity };
    b.Freeze();
    return b;
  }

  /// <summary>
  /// A near-zero dash followed by a 2.49 gap, with round caps, draws each dash as a round dot of
  /// the stroke's diameter. The pattern repeats every 2.5 thicknesses, which matches
  /// DotPeriodUnits, so the offset animation loops without a jump.
  /// </summary>
  private static DoubleCollection MakeDash() { var d = new DoubleCollection(); d.Add(0.01); d.Add(2.49); d.Freeze(); return d; }

  /// <summary>
  /// One node's element tree, used for both PCs and clouds. A cloud's IconBack, Dot, Alert and
  /// PauseBadge are detached placeholders, so these fields are never null.
  /// </summary>
  private sealed class Node
  {
    /// <summary>
    /// SyncNodes rebuilds the node when this flag differs from the model, because the icon is
    /// chosen only when the node is created.
    /// </summary>
    public bool IsServer;
    public string Key = "";
    public Grid Root = null!;
    public Border IconBack = null!;
    public Ellipse Dot = null!;
    public Ellipse Alert = null!;                                    // health dot on the icon
    public FrameworkElement PauseBadge = null!;     // bolt disc at the icon's top-left, a collapsed Border for a cloud node
    public TextBlock Name = null!, Sub = null!;
    public string? Tip;
  }

  // A paused line and its bolt badge, kept across renders; the line's geometry is
  // replaced only when its path's signature changes.
  private sealed class PausedShape
  {
    public Path Line = null!;
    public FrameworkElement Bolt = null!;
    /// <summary>
    /// Mark for the sweep in ApplyPaused: cleared before each scene, set for each key the scene
    /// still holds.
    /// </summary>
    public bool Seen;
    public string Sig = "";
  }

  private sealed class PhoneNode
  {
    public Grid Root = null!;
    public Ellipse Dot = null!;
    public TextBlock Name = null!;
    public string? Tip;
    public string Key = "";
  }

  // Faint reach lines are kept across renders and get a new geometry only when their
  // path's signature changes: a new Geometry is a new freezable the render thread must read.
  private sealed class FaintLine
  {
    public Path Shape = null!;
    public bool Seen;
    public string Sig = "";
  }

  private sealed class LabelShape
  {
    public Border Box = null!;
    public TextBlock Text = null!;
    public bool Seen;
    public string Content = "";
  }

  private sealed class LitLine
  {
    public Path Base = null!, Dots = null!, Arrow = null!;
    /// <summary>
    /// Holds the bucket number as a string, so ApplyAnim can see that the running animation already
    /// matches and leave it alone.
    /// </summary>
    public string? Running;         // which dot-animation bucket is currently applied, null = none
    public bool Seen;               // still in this render's lit set
    public string Sig = "";
    /// <summary>
    /// Starts at -1, so the first render sets the thickness whenever the rate's bucket is not -1.
    /// </summary>
    public int Bucket = -1;         // rate bucket the base thickness and dot speed were set for
  }

  /// <summary>
  /// The ring outline behind everything (z-index 0). ApplyEllipse shows it only when the scene asks
  /// for it.
  /// </summary>
  private readonly Ellipse _ellipse;
  /// <summary>
  /// Node and shape maps. PCs are keyed by device id, clouds by CloudProviderInfo.Key, phones by
  /// target id, and lines and labels by scene key. All keys are compared ordinally.
  /// </summary>
  private readonly Dictionary<string, Node> _pcs = new(StringComparer.Ordinal);
  private readonly Dictionary<string, Node> _clouds = new(StringComparer.Ordinal);
  private readonly Dictionary<string, PhoneNode> _phones = new(StringComparer.Ordinal);
  private readonly Dictionary<string, FaintLine> _faint = new(StringComparer.Ordinal);
  private readonly Dictionary<string, LitLine> _lit = new(StringComparer.Ordinal);
  private readonly Dictionary<string, LabelShape> _labels = new(StringComparer.Ordinal);
  private readonly Dictionary<string, PausedShape> _paused = new(StringComparer.Ordinal);
  /// <summary>
  /// The last model passed in. Renders read phones and lit tooltips from it, and cloud click
  /// handlers look up a provider's current state in it.
  /// </summary>
  private RingModel _model = new();
  /// <summary>
  /// _target is the layout being drawn toward. _shown is what is on screen now, possibly part-way
  /// through a morph. _morphFrom is where the running morph began.
  /// </summary>
  private RingLayout? _target;
  private RingLayout? _shown;
  private RingLayout? _morphFrom;
  /// <summary>
  /// Width of the last computed layout. It is -1 while the canvas is 100 px wide or less, so
  /// Relayout cannot see matching widths and will not morph.
  /// </summary>
  private double _layoutWidth = -1;
  private bool _animOn;
  private bool _morphing;
  /// <summary>
  /// Times the running morph. It is null during a morph started by BeginMorphForTest, and
  /// OnRendering then finishes the morph at once.
  /// </summary>
  private Stopwatch? _morphWatch;

  public event Action<CloudProvider>? CloudClicked;
  public event Action<string, FrameworkElement>? TargetRightClicked;
  public event Action<string, FrameworkElement>? ComputerClicked;

  /// <summary>
  /// Decides whether a target id may open its folder view. When this is null, every check treats
  /// the answer as false.
  /// </summary>
  public Func<string, bool>? CanOpenAccess { get; set; }

  internal int ShapeCount => Children.Count;

  internal int RunningAnimations => _lit.Values.Count(l => l.Running != null);

  internal bool IsMorphing => _morphing;

  internal int LitLineCount => _lit.Count;

  /// <summary>
  /// An arrow counts only when it is visible and has geometry, the two things ApplyLit sets
  /// together.
  /// </summary>
  internal IReadOnlyDictionary<string, bool> LitLineArrows =>
      _lit.ToDictionary(kv => kv.Key, kv => kv.Value.Arrow.Visibility == Visibility.Visible && kv.Value.Arrow.Data != null);

  internal IReadOnlyDictionary<string, (string, Rect)> LabelBoxes =>
      _labels.ToDictionary(kv => kv.Key, kv => (kv.Value.Content,
          new Rect(GetLeft(kv.Value.Box), GetTop(kv.Value.Box), kv.Value.Box.Width, kv.Value.Box.Height)));

  internal IReadOnlyCollection<string> FaintLineKeys => _faint.Keys.ToList();

  /// <summary>
  /// Returns null when the box is not hit-testable. SetLineTip turns hit testing on exactly when a
  /// tooltip is present.
  /// </summary>
  internal string? LabelTip(string key)
  {
    if (!_labels.TryGetValue(key, out var label) || !label.Box.IsHitTestVisible) return null;
    return label.Box.ToolTip as string;
  }

  internal string? LitLineTip(string key)
  {
    if (!_lit.TryGetValue(key, out var line) || !line.Base.IsHitTestVisible) return null;
    return line.Base.ToolTip as string;
  }

  /// <summary>
  /// Hit testing is turned on only while a tooltip is present, so lines without one never catch the
  /// mouse. Properties are written only when they change, and the show timings are set whenever a
  /// tooltip is assigned.
  /// </summary>
  private static void SetLineTip(FrameworkElement e, string? tip)
  {
    var has = !string.IsNullOrEmpty(tip);
    if (e.IsHitTestVisible != has) e.IsHitTestVisible = has;
    var wanted = has ? tip : null;
    if (!Equals(e.ToolTip, wanted))
    {
      e.ToolTip = wanted;
      if (has)
      {
        ToolTipService.SetShowDuration(e, 30000);
        ToolTipService.SetInitialShowDelay(e, 250);
      }
    }
  }

  /// <summary>
  /// Maps each lit key in the model to its tooltip. If a key repeats, the later entry wins.
  /// </summary>
  private Dictionary<string, string> LitTips()
  {
    var tips = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var lit in _model.Lit) tips[lit.Key] = lit.Tooltip;
    return tips;
  }

  /// <summary>
  /// Reports each paused line's visibility and its bolt's centre. The 15 px badge is placed 7.5 px
  /// up and left of the centre, so adding 7.5 back gives the centre.
  /// </summary>
  internal IReadOnlyDictionary<string, (bool, Point)> PausedLines =>
      _paused.ToDictionary(kv => kv.Key, kv => (kv.Value.Line.Visibility == Visibility.Visible,
          new Point(GetLeft(kv.Value.Bolt) + 7.5, GetTop(kv.Value.Bolt) + 7.5)));

  /// <summary>
  /// The base stroke is only ever a SolidColorBrush from this class, so the cast holds. The result
  /// is the colour text and whether a dash pattern is set.
  /// </summary>
  internal (string, bool)? LitLineLook(string key)
  {
    if (!_lit.TryGetValue(key, out var line)) return null;
    var color = ((SolidColorBrush)line.Base.Stroke).Color.ToString();
    var dash = line.Base.StrokeDashArray;
    return (color, dash != null && dash.Count > 0);
  }

  internal bool HasPauseBadge(string deviceId) =>
      _pcs.TryGetValue(deviceId, out var n) && n.PauseBadge.Visibility == Visibility.Visible;

  internal string? NodeSub(string deviceId) => _pcs.TryGetValue(deviceId, out var n) ? n.Sub.Text : null;

  internal IReadOnlyDictionary<string, Rect> NodeBoxes =>
      _pcs.Concat(_clouds).ToDictionary(kv => kv.Key,
          kv => new Rect(GetLeft(kv.Value.Root), GetTop(kv.Value.Root), kv.Value.Root.Width, kv.Value.Root.Height));

  internal IReadOnlyDictionary<string, FrameworkElement> NodeElements =>
      _pcs.Concat(_clouds).ToDictionary(kv => kv.Key, kv => (FrameworkElement)kv.Value.Root);

  internal void ClickForTest(string cloudKey)
  {
    if (_clouds.TryGetValue(cloudKey, out var n))
      n.Root.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = MouseLeftButtonUpEvent });
  }

  internal bool HasAlertDot(string deviceId) =>
      _pcs.TryGetValue(deviceId, out var n) && n.Alert.Visibility == Visibility.Visible;

  internal string? AlertTip(string deviceId)
  {
    if (!_pcs.TryGetValue(deviceId, out var n) || n.Alert.Visibility != Visibility.Visible) return null;
    return n.Alert.ToolTip as string;
  }

  internal string? NodeTip(string deviceId) => _pcs.TryGetValue(deviceId, out var n) ? n.Tip : null;

  /// <summary>
  /// Walks up from the given element until it reaches this canvas and compares each ancestor with
  /// every PC root. Visual parents are used where they exist, with the logical parent as a fallback
  /// for non-visual content. Elements under clouds, phones or outside the ring give null.
  /// </summary>
  internal string? ComputerIdOf(DependencyObject d)
  {
    for (var cur = d; cur != null && cur != this;)
    {
      foreach (var kv in _pcs)
        if (kv.Value.Root == cur) return kv.Key;
      cur = cur is Visual
          ? VisualTreeHelper.GetParent(cur) ?? LogicalTreeHelper.GetParent(cur)
          : LogicalTreeHelper.GetParent(cur);
    }
    return null;
  }

  internal void ClickComputerForTest(string deviceId)
  {
    if (_pcs.TryGetValue(deviceId, out var n))
      n.Root.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = MouseLeftButtonUpEvent });
  }

  internal void RightClickForTest(string idOrCloudKey)
  {
    // Looks the id up as a PC, then as a cloud key, then as a phone target id, and raises the
    // right-button-up event on the first match.
    var node = _pcs.TryGetValue(idOrCloudKey, out var pc) ? pc : _clouds.TryGetValue(idOrCloudKey, out var cloud) ? cloud : null;
    var root = node?.Root;
    if (root == null) root = _phones.TryGetValue(idOrCloudKey, out var phone) ? phone.Root : null;
    if (root == null) return;
    root.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Right) { RoutedEvent = MouseRightButtonUpEvent });
  }

  /// <summary>
  /// Gives the same answer as the right-click handlers. PCs and phones are checked under their own
  /// id, and a cloud is checked under its provider's access target.
  /// </summary>
  internal bool OpensOnRightClick(string idOrCloudKey)
  {
    string? target;
    if (_pcs.ContainsKey(idOrCloudKey) || _phones.ContainsKey(idOrCloudKey))
      target = idOrCloudKey;
    else if (_clouds.ContainsKey(idOrCloudKey) && CloudProviderInfo.FromKey(idOrCloudKey) is CloudProvider provider)
      target = AccessTargets.ForProvider(provider);
    else
      target = null;
    return target != null && (CanOpenAccess?.Invoke(target) ?? false);
  }

  /// <summary>
  /// Lookup order matters: an exact PC id first, then a phone under its normalized id, then a PC id
  /// compared without case, and last a cloud found through the target's provider.
  /// </summary>
  internal FrameworkElement? ElementOfTarget(string targetId)
  {
    if (_pcs.TryGetValue(targetId, out var pc)) return pc.Root;
    if (AccessTargets.IsPhone(targetId))
      return _phones.TryGetValue(AccessTargets.Normalize(targetId), out var phone) ? phone.Root : null;
    var byName = _pcs.FirstOrDefault(kv => string.Equals(kv.Key, targetId, StringComparison.OrdinalIgnoreCase)).Value;
    if (byName != null) return byName.Root;
    var provider = AccessTargets.ProviderOf(targetId);
    if (provider == null || !_clouds.TryGetValue(CloudProviderInfo.Key(provider.Value), out var cloud)) return null;
    return cloud.Root;
  }

  internal IReadOnlyDictionary<string, Rect> PhoneBoxes =>
      _phones.ToDictionary(kv => kv.Key,
          kv => new Rect(GetLeft(kv.Value.Root), GetTop(kv.Value.Root), kv.Value.Root.Width, kv.Value.Root.Height));

  internal string? PhoneTooltip(string targetId) => _phones.TryGetValue(targetId, out var n) ? n.Tip : null;

  /// <summary>
  /// UpdatePhone sets opacity to 0.5 when offline and 1 when online, so the 0.9 threshold separates
  /// the two.
  /// </summary>
  internal bool PhoneLooksOffline(string targetId) => _phones.TryGetValue(targetId, out var n) && n.Root.Opacity < 0.9;

  internal IReadOnlyCollection<string> FaintKeys => _faint.Keys.ToList();

  internal IReadOnlyCollection<string> LitKeys => _lit.Keys.ToList();

  internal RingLayout? ShownLayout => _shown;

  /// <summary>
  /// When set, the dot animations and morphs keep running while the view is hidden or unloaded.
  /// </summary>
  internal bool AnimateWhenHidden { get; set; }

  /// <summary>
  /// A transparent background, unlike a null one, lets the canvas take hit tests over its empty
  /// area. ClipToBounds stops shapes outside the canvas from drawing over the controls around it.
  /// </summary>
  public FloSyncRingView()
  {
    _ellipse = new Ellipse { Stroke = Idle, StrokeThickness = 1.5, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    Background = Clear;
    ClipToBounds = true;
    Panel.SetZIndex(_ellipse, 0);
    Children.Add(_ellipse);
    SizeChanged += OnSizeChanged;
    IsVisibleChanged += OnIsVisibleChanged;
    Unloaded += OnUnloaded;
  }

  /// <summary>
  /// Only a width change of more than 0.5 px from the last layout triggers a relayout. It passes
  /// false, so a resize jumps to the new layout without a morph.
  /// </summary>
  private void OnSizeChanged(object sender, SizeChangedEventArgs e) { if (Math.Abs(e.NewSize.Width - _layoutWidth) > 0.5) Relayout(false); }
  private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) { SetAnimationsAllowed(IsVisible); }
  private void OnUnloaded(object sender, RoutedEventArgs e) { SetAnimationsAllowed(false); }

  /// <summary>
  /// SyncNodes must run before Relayout, so RenderLayout finds an element for every id in the new
  /// layout. Reading IsVisible first makes the morph decision follow the current visibility.
  /// </summary>
  public void Update(RingModel m)
  {
    _model = m;
    _animOn = IsVisible;
    SyncNodes();
    Relayout(true);
  }

  /// <summary>
  /// Turning animations off snaps any running morph to its target. Each lit line's dot animation is
  /// then started or stopped to match.
  /// </summary>
  internal void SetAnimationsAllowed(bool allowed)
  {
    _animOn = allowed;
    if (!allowed && _morphing) FinishMorph();
    foreach (var line in _lit.Values) ApplyAnim(line);
  }

  /// <summary>
  /// Before the canvas is measured, it falls back to an explicit Width above 100, and otherwise to
  /// 640. For example, ActualWidth 0 with Width unset gives 640.
  /// </summary>
  private double CurrentWidth()
  {
    if (ActualWidth > 100) return ActualWidth;
    return double.IsNaN(Width) || !(Width > 100) ? 640 : Width;
  }

  /// <summary>
  /// Three outcomes. A morph starts when morphing is allowed, the width is unchanged, the structure
  /// differs from the target, something is already shown and animations may run. A morph already
  /// running takes a non-structural change as its new target, keeping its start and clock. In every
  /// other case the morph stops and the new layout is drawn at once, with lit lines.
  /// </summary>
  private void Relayout(bool allowMorph)
  {
    var width = CurrentWidth();
    var next = FloSyncRingLayout.Compute(width,
        _model.Online.Select(p => p.Id).ToList(),
        _model.Offline.Select(p => p.Id).ToList(),
        _model.Server?.Id,
        _model.Clouds.Select(c => CloudProviderInfo.Key(c.Provider)).ToList());
    var sameWidth = _layoutWidth > 0 && Math.Abs(width - _layoutWidth) < 0.5;
    var structural = _target == null || !RingMorph.SameStructure(_target, next);
    // Updated before the branches. It stays -1 until the canvas is wider than 100 px, so the next
    // call cannot see matching widths.
    _layoutWidth = ActualWidth > 100 ? ActualWidth : -1;
    if (allowMorph && sameWidth && structural && _shown != null && (_animOn || AnimateWhenHidden))
    {
      StartMorph(_shown, next);
      return;
    }
    if (_morphing && !structural && sameWidth)
    {
      _target = next;
      return;
    }
    StopMorph();
    _target = _shown = next;
    RenderLayout(next, true);
  }

  /// <summary>
  /// Starts from _shown, which may be a blend part-way through an earlier morph, so the ring
  /// continues from where it is drawn. The Rendering handler is attached only once, and progress 0
  /// is drawn at once.
  /// </summary>
  private void StartMorph(RingLayout from, RingLayout to)
  {
    _morphFrom = from;
    _target = to;
    _morphWatch = Stopwatch.StartNew();
    if (!_morphing)
    {
      _morphing = true;
      CompositionTarget.Rendering += OnRendering;
    }
    SetMorphProgress(0);
  }

  /// <summary>
  /// Runs once per frame while morphing. Progress is elapsed time over RingMorph.Duration: with a
  /// 400 ms duration, 100 ms elapsed gives u = 0.25. The morph ends when u reaches 1, or when the
  /// view is hidden and AnimateWhenHidden is off.
  /// </summary>
  private void OnRendering(object? sender, EventArgs e)
  {
    if (_morphWatch == null)
    {
      FinishMorph();
      return;
    }
    var u = _morphWatch.Elapsed.TotalMilliseconds / RingMorph.Duration.TotalMilliseconds;
    if (u >= 1 || (!IsVisible && !AnimateWhenHidden))
    {
      FinishMorph();
      return;
    }
    SetMorphProgress(u);
  }

  /// <summary>
  /// Eases u, blends the two layouts and draws the blend with includeLit false. ApplyLit then
  /// removes lit lines missing from that scene, and they return when FinishMorph draws the target.
  /// </summary>
  internal void SetMorphProgress(double u)
  {
    if (_morphFrom == null || _target == null) return;
    _shown = RingMorph.Lerp(_morphFrom, _target, RingMorph.Ease(u));
    RenderLayout(_shown, false);
  }

  /// <summary>
  /// Stops the frame handler first so no later frame can draw a blend over the final layout, then
  /// draws the target with lit lines.
  /// </summary>
  internal void FinishMorph()
  {
    StopMorph();
    if (_target == null) return;
    _shown = _target;
    RenderLayout(_target, true);
  }

  /// <summary>
  /// Detaches the handler only while the morphing flag says it is attached, then clears all morph
  /// state.
  /// </summary>
  private void StopMorph()
  {
    if (_morphing) CompositionTarget.Rendering -= OnRendering;
    _morphing = false;
    _morphWatch = null;
    _morphFrom = null;
  }

  /// <summary>
  /// Sets up a morph with no stopwatch and no frame handler, so the caller steps it with
  /// SetMorphProgress and ends it with FinishMorph. With nothing drawn yet, it renders the new
  /// layout directly.
  /// </summary>
  internal void BeginMorphForTest(RingModel next)
  {
    var from = _shown ?? _target;
    _model = next;
    SyncNodes();
    var to = FloSyncRingLayout.Compute(CurrentWidth(),
        next.Online.Select(p => p.Id).ToList(),
        next.Offline.Select(p => p.Id).ToList(),
        next.Server?.Id,
        next.Clouds.Select(c => CloudProviderInfo.Key(c.Provider)).ToList());
    if (from == null)
    {
      _target = _shown = to;
      RenderLayout(to, true);
      return;
    }
    _morphFrom = from;
    _target = to;
    _morphWatch = null;
    SetMorphProgress(0);
    _morphing = true;
  }

  /// <summary>
  /// Phone placement can add height below the ring, and Height is written only when it changes by
  /// more than 0.5 px. Slots without a matching element are skipped. The scene is built after the
  /// nodes are placed, and each shape kind is then reconciled.
  /// </summary>
  private void RenderLayout(RingLayout layout, bool includeLit)
  {
    var placement = RingPhoneLayout.Place(layout, _model.Phones);
    var height = layout.Height + placement.ExtraHeight;
    if (double.IsNaN(Height) || Math.Abs(Height - height) > 0.5) Height = height;
    foreach (var slot in layout.Nodes)
      if (_pcs.TryGetValue(slot.Id, out var pc)) PlacePc(pc, slot.Point, layout);
    foreach (var slot in layout.Clouds)
      if (_clouds.TryGetValue(slot.Key, out var cloud)) PlaceCloud(cloud, slot.Point, layout);
    foreach (var slot in placement.Slots)
      if (_phones.TryGetValue(slot.TargetId, out var phone)) PlacePhone(phone, slot);
    var scene = RingScene.Build(layout, _model, includeLit);
    ApplyEllipse(layout, scene.ShowEllipse);
    ApplyFaint(scene);
    ApplyLit(scene);
    ApplyPaused(scene);
    ApplyLabels(scene);
  }

  /// <summary>
  /// Mark-and-sweep over paused lines. The dashed line is hidden while the same path is lit, but
  /// its bolt badge is still placed. Geometry is rebuilt only when the path signature changes.
  /// </summary>
  private void ApplyPaused(RingScene scene)
  {
    foreach (var p in _paused.Values) p.Seen = false;
    foreach (var line in scene.Paused ?? Array.Empty<RingPausedLine>())
    {
      if (!_paused.TryGetValue(line.Key, out var shape))
      {
        shape = new PausedShape
        {
          Line = new Path
          {
            Stroke = PausedRedSoft,
            StrokeThickness = 1.5,
            StrokeDashArray = PausedDash,
            StrokeDashCap = PenLineCap.Flat,
            IsHitTestVisible = false,
          },
          Bolt = BoltBadge(15, "pause-bolt"),
        };
        Panel.SetZIndex(shape.Line, 0);
        Panel.SetZIndex(shape.Bolt, 2);
        Children.Add(shape.Line);
        Children.Add(shape.Bolt);
        _paused[line.Key] = shape;
      }
      shape.Seen = true;
      var vis = line.Lit ? Visibility.Collapsed : Visibility.Visible;
      if (shape.Line.Visibility != vis) shape.Line.Visibility = vis;
      var sig = line.Path.Signature;
      if (shape.Sig != sig)
      {
        shape.Line.Data = MakeGeometry(line.Path);
        shape.Sig = sig;
      }
      // The badge is 15 px square, so subtracting 7.5 centres it on the bolt point.
      SetLeft(shape.Bolt, line.Bolt.X - 7.5);
      SetTop(shape.Bolt, line.Bolt.Y - 7.5);
    }
    // Keys are copied to a list before removal because the dictionary cannot change while it is
    // being enumerated. Both the line and its bolt leave the canvas.
    foreach (var key in _paused.Where(kv => !kv.Value.Seen).Select(kv => kv.Key).ToList())
    {
      Children.Remove(_paused[key].Line);
      Children.Remove(_paused[key].Bolt);
      _paused.Remove(key);
    }
  }

  /// <summary>
  /// A disc with a red outline under a bolt glyph. The glyph is stretched uniformly into 50% by 62%
  /// of the badge size, and the tag names the badge's use.
  /// </summary>
  private static FrameworkElement BoltBadge(double size, string tag)
  {
    var g = new Grid { Width = size, Height = size, IsHitTestVisible = false, Tag = tag };
    g.Children.Add(new Ellipse { Fill = CardBack, Stroke = PausedRed, StrokeThickness = 1 });
    g.Children.Add(new Path
    {
      Data = BoltShape,
      Fill = PausedRed,
      Width = size * 0.5,
      Height = size * 0.62,
      Stretch = Stretch.Uniform,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    });
    return g;
  }

  private static Geometry MakeBolt()
  {
    var g = Geometry.Parse("M 7.5,0 L 1.5,7 L 5.5,7 L 4,12 L 10.5,4.5 L 6.5,4.5 Z");
    g.Freeze();
    return g;
  }

  /// <summary>
  /// The root is centred horizontally on the point, and its top sits IconSize / 2 above the point,
  /// which puts the point at the middle of an icon of that height.
  /// </summary>
  private void PlacePc(Node n, RingPoint p, RingLayout lay)
  {
    SetNodeWidth(n, lay.NodeW);
    SetLeft(n.Root, p.X - lay.NodeW / 2);
    SetTop(n.Root, p.Y - lay.IconSize / 2);
  }

  /// <summary>
  /// A phone with no anchor gets a 72×48 box with its name shown. An anchored phone shrinks to a
  /// 20×26 icon with no name. The top is 13 px above the point, half of the 26 px icon row, so the
  /// icon is centred on it.
  /// </summary>
  private static void PlacePhone(PhoneNode n, RingPhoneSlot s)
  {
    var alone = s.AnchorId == null;
    var vis = alone ? Visibility.Visible : Visibility.Collapsed;
    if (n.Name.Visibility != vis) n.Name.Visibility = vis;
    var w = alone ? 72d : 20d;
    var h = alone ? 48d : 26d;
    if (Math.Abs(n.Root.Width - w) > 0.1 || double.IsNaN(n.Root.Width)) n.Root.Width = w;
    if (Math.Abs(n.Root.Height - h) > 0.1 || double.IsNaN(n.Root.Height)) n.Root.Height = h;
    SetLeft(n.Root, s.Point.X - w / 2);
    SetTop(n.Root, s.Point.Y - 12 - 1);
  }

  /// <summary>
  /// The cloud's root has a 58 px label row above a 44 px logo row. The top sits 58 + 22 = 80 px
  /// above the point, so the point lands at the middle of the logo.
  /// </summary>
  private void PlaceCloud(Node n, RingPoint p, RingLayout lay)
  {
    SetNodeWidth(n, lay.NodeW);
    SetLeft(n.Root, p.X - lay.NodeW / 2);
    SetTop(n.Root, p.Y - 22 - 58);
  }

  /// <summary>
  /// Returns early when the width is unchanged. Otherwise both text blocks may use the width minus
  /// their 2 px side margins, but never less than 40: a 100 px node gives 96.
  /// </summary>
  private static void SetNodeWidth(Node n, double w)
  {
    if (!double.IsNaN(n.Root.Width) && Math.Abs(n.Root.Width - w) < 0.1) return;
    n.Root.Width = w;
    n.Name.MaxWidth = n.Sub.MaxWidth = Math.Max(40, w - 4);
  }

  /// <summary>
  /// Sized to 2·Rx by 2·Ry and offset by the radii, so the ellipse's centre is (Cx, Cy). Size
  /// writes are skipped for changes under 0.05 px.
  /// </summary>
  private void ApplyEllipse(RingLayout lay, bool show)
  {
    var vis = show ? Visibility.Visible : Visibility.Collapsed;
    if (_ellipse.Visibility != vis) _ellipse.Visibility = vis;
    if (!show) return;
    if (Math.Abs(_ellipse.Width - lay.Rx * 2) > 0.05 || double.IsNaN(_ellipse.Width)) _ellipse.Width = lay.Rx * 2;
    if (Math.Abs(_ellipse.Height - lay.Ry * 2) > 0.05 || double.IsNaN(_ellipse.Height)) _ellipse.Height = lay.Ry * 2;
    SetLeft(_ellipse, lay.Cx - lay.Rx);
    SetTop(_ellipse, lay.Cy - lay.Ry);
  }

  /// <summary>
  /// Same mark-and-sweep as the paused lines: one path per faint key, a new geometry only on a new
  /// signature, and removal of keys the scene no longer lists.
  /// </summary>
  private void ApplyFaint(RingScene scene)
  {
    foreach (var f in _faint.Values) f.Seen = false;
    foreach (var faint in scene.Faint)
    {
      if (!_faint.TryGetValue(faint.Key, out var line))
      {
        line = new FaintLine
        {
          Shape = new Path
          {
            Stroke = Idle,
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            IsHitTestVisible = false,
          },
        };
        Panel.SetZIndex(line.Shape, 0);
        Children.Add(line.Shape);
        _faint[faint.Key] = line;
      }
      line.Seen = true;
      var sig = faint.Path.Signature;
      if (line.Sig != sig)
      {
        line.Shape.Data = MakeGeometry(faint.Path);
        line.Sig = sig;
      }
    }
    foreach (var key in _faint.Where(kv => !kv.Value.Seen).Select(kv => kv.Key).ToList())
    {
      Children.Remove(_faint[key].Shape);
      _faint.Remove(key);
    }
  }

  /// <summary>
  /// Base and dots share one frozen geometry. The signature includes the arrow flag, so turning the
  /// arrow on or off rebuilds the geometry. Base thickness grows by 0.5 px per rate bucket: bucket
  /// 2 gives 3 px.
  /// </summary>
  private void ApplyLit(RingScene scene)
  {
    foreach (var l in _lit.Values) l.Seen = false;
    var tips = LitTips();
    foreach (var lit in scene.Lit)
    {
      if (!_lit.TryGetValue(lit.Key, out var line))
      {
        line = new LitLine
        {
          Base = new Path
          {
            Stroke = BaseLit,
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            IsHitTestVisible = false,
          },
          Dots = new Path
          {
            Stroke = Purple,
            StrokeThickness = DotThickness,
            StrokeDashArray = DotDash,
            StrokeDashCap = PenLineCap.Round,
            IsHitTestVisible = false,
          },
          Arrow = new Path
          {
            Stroke = Purple,
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false,
          },
        };
        Panel.SetZIndex(line.Base, 1);
        Panel.SetZIndex(line.Dots, 1);
        Panel.SetZIndex(line.Arrow, 1);
        Children.Add(line.Base);
        Children.Add(line.Dots);
        Children.Add(line.Arrow);
        _lit[lit.Key] = line;
      }
      line.Seen = true;
      var sig = lit.Path.Signature + (lit.Arrow ? "|arrow" : "");
      if (line.Sig != sig)
      {
        var geometry = MakeGeometry(lit.Path);
        line.Base.Data = geometry;
        line.Dots.Data = geometry;
        line.Arrow.Data = lit.Arrow ? MakeArrow(lit.Path) : null;
        line.Arrow.Visibility = lit.Arrow ? Visibility.Visible : Visibility.Collapsed;
        line.Sig = sig;
      }
      var bucket = RingGeometry.RateBucket(lit.Rate);
      if (bucket != line.Bucket)
      {
        line.Bucket = bucket;
        line.Base.StrokeThickness = 2 + bucket * 0.5;
      }
      ApplyStyle(line, lit.Style);
      SetLineTip(line.Base, tips.TryGetValue(lit.Key, out var tip) ? tip : null);
      ApplyAnim(line);
    }
    // The dot animation is cleared before the paths leave the canvas, and Running is reset with
    // it.
    foreach (var key in _lit.Where(kv => !kv.Value.Seen).Select(kv => kv.Key).ToList())
    {
      var line = _lit[key];
      line.Dots.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
      line.Running = null;
      Children.Remove(line.Base);
      Children.Remove(line.Dots);
      Children.Remove(line.Arrow);
      _lit.Remove(key);
    }
  }

  /// <summary>
  /// Strokes are compared by reference with the shared static brushes, so a frame that changes
  /// nothing writes no dependency property.
  /// </summary>
  private static void ApplyStyle(LitLine line, RingLineStyle style)
  {
    if (style == RingLineStyle.Paused)
    {
      if (line.Base.Stroke != PausedRed) line.Base.Stroke = PausedRed;
      if (line.Base.StrokeDashArray != PausedDash) line.Base.StrokeDashArray = PausedDash;
      if (line.Dots.Stroke != PausedDots) line.Dots.Stroke = PausedDots;
      if (line.Arrow.Stroke != PausedRed) line.Arrow.Stroke = PausedRed;
    }
    else
    {
      if (line.Base.Stroke != BaseLit) line.Base.Stroke = BaseLit;
      var dash = line.Base.StrokeDashArray;
      // Clears the dash only when a pattern is set, so solid lines are not rewritten every frame.
      if (dash != null && dash.Count > 0) line.Base.StrokeDashArray = null;
      if (line.Dots.Stroke != Purple) line.Dots.Stroke = Purple;
      if (line.Arrow.Stroke != Purple) line.Arrow.Stroke = Purple;
    }
  }

  /// <summary>
  /// Labels get the lit tooltip stored under the same key, so a label shares its line's tooltip
  /// when the keys match. Boxes sit at z-index 3, above every line.
  /// </summary>
  private void ApplyLabels(RingScene scene)
  {
    foreach (var l in _labels.Values) l.Seen = false;
    var tips = LitTips();
    foreach (var label in scene.Labels ?? Array.Empty<RingLabel>())
    {
      if (!_labels.TryGetValue(label.Key, out var shape))
      {
        var text = new TextBlock
        {
          Foreground = Ink,
          FontSize = 11,
          TextAlignment = TextAlignment.Center,
          IsHitTestVisible = false,
          VerticalAlignment = VerticalAlignment.Center,
        };
        var box = new Border
        {
          Background = LabelBack,
          BorderBrush = BaseLit,
          BorderThickness = new Thickness(1),
          CornerRadius = new CornerRadius(4),
          Child = text,
          IsHitTestVisible = false,
          SnapsToDevicePixels = true,
        };
        Panel.SetZIndex(box, 3);
        Children.Add(box);
        shape = new LabelShape { Box = box, Text = text };
        _labels[label.Key] = shape;
      }
      shape.Seen = true;
      var content = label.Text;
      if (shape.Content != content)
      {
        shape.Text.Text = content;
        shape.Content = content;
      }
      var r = label.Box;
      if (double.IsNaN(shape.Box.Width) || Math.Abs(shape.Box.Width - r.Width) > 0.05) shape.Box.Width = r.Width;
      if (double.IsNaN(shape.Box.Height) || Math.Abs(shape.Box.Height - r.Height) > 0.05) shape.Box.Height = r.Height;
      SetLeft(shape.Box, r.L);
      SetTop(shape.Box, r.T);
      SetLineTip(shape.Box, tips.TryGetValue(label.Key, out var tip) ? tip : null);
    }
    foreach (var key in _labels.Where(kv => !kv.Value.Seen).Select(kv => kv.Key).ToList())
    {
      Children.Remove(_labels[key].Box);
      _labels.Remove(key);
    }
  }

  /// <summary>
  /// With animations disallowed, any running dot animation is cleared. Otherwise an animation that
  /// already matches the bucket keeps running, which avoids restarting it each frame. A new one
  /// runs for 0.8 s at bucket 0 or below, 0.5 s at bucket 1, and 0.25 s above that.
  /// </summary>
  private void ApplyAnim(LitLine l)
  {
    if (!_animOn && !AnimateWhenHidden)
    {
      if (l.Running != null)
      {
        l.Dots.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
        l.Running = null;
      }
      return;
    }
    var bucket = l.Bucket.ToString();
    if (l.Running == bucket) return;
    var seconds = l.Bucket <= 0 ? 0.8 : l.Bucket == 1 ? 0.5 : 0.25;
    // The offset moves one full 10 px dash period per cycle, so dots travel 12.5 px/s at 0.8 s and
    // 40 px/s at 0.25 s. The animation is capped at 30 frames per second.
    var anim = new DoubleAnimation(0, -DotPeriodUnits, TimeSpan.FromSeconds(seconds)) { RepeatBehavior = RepeatBehavior.Forever };
    Timeline.SetDesiredFrameRate(anim, 30);
    l.Dots.BeginAnimation(Shape.StrokeDashOffsetProperty, anim);
    l.Running = bucket;
  }

  private static Point Pt(RingPoint p) => new(p.X, p.Y);

  /// <summary>
  /// Builds one open, unfilled figure from the path start: a straight line, an elliptical arc with
  /// the path's radii and sweep, or, for any other kind, a cubic Bézier. The geometry is then
  /// frozen.
  /// </summary>
  private static Geometry MakeGeometry(RingPath p)
  {
    var g = new StreamGeometry();
    using (var ctx = g.Open())
    {
      ctx.BeginFigure(Pt(p.Start), false, false);
      switch (p.Kind)
      {
        case RingPathKind.Line:
          ctx.LineTo(Pt(p.End), true, false);
          break;
        case RingPathKind.Arc:
          ctx.ArcTo(Pt(p.End), new Size(p.Rx, p.Ry), 0, p.LargeArc,
              p.Clockwise ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true, false);
          break;
        default:
          ctx.BezierTo(Pt(p.C1), Pt(p.C2), Pt(p.End), true, false);
          break;
      }
    }
    g.Freeze();
    return g;
  }

  /// <summary>
  /// Draws an open chevron at the path end. It steps ArrowLength back along EndDir and spreads
  /// ArrowHalf each way along the normal. With end (100,50) and direction (1,0), the points are
  /// (93,54.5), (100,50) and (93,45.5).
  /// </summary>
  private static Geometry MakeArrow(RingPath p)
  {
    var dir = p.EndDir;
    var bx = p.End.X - dir.X * ArrowLength;
    var by = p.End.Y - dir.Y * ArrowLength;
    var nx = -dir.Y;
    var ny = dir.X;
    var g = new StreamGeometry();
    using (var ctx = g.Open())
    {
      ctx.BeginFigure(new Point(bx + nx * ArrowHalf, by + ny * ArrowHalf), false, false);
      ctx.LineTo(Pt(p.End), true, true);
      ctx.LineTo(new Point(bx - nx * ArrowHalf, by - ny * ArrowHalf), true, true);
    }
    g.Freeze();
    return g;
  }

  /// <summary>
  /// Reconciles PCs, clouds and phones in turn. Every id in the model is kept and refreshed, and
  /// elements whose ids are gone are removed from the canvas and the map. CanOpenAccess is asked
  /// again on every update, so tooltip hints follow its current answer.
  /// </summary>
  private void SyncNodes()
  {
    var keep = new HashSet<string>(StringComparer.Ordinal);
    foreach (var pc in _model.AllPcs)
    {
      keep.Add(pc.Id);
      // A PC whose server flag changed is dropped here, so the next lookup fails and the node is
      // rebuilt with the other icon.
      if (_pcs.TryGetValue(pc.Id, out var old) && old.IsServer != pc.IsServer)
      {
        Children.Remove(old.Root);
        _pcs.Remove(pc.Id);
      }
      if (!_pcs.TryGetValue(pc.Id, out var node))
      {
        node = MakePc(pc);
        _pcs[pc.Id] = node;
        Children.Add(node.Root);
      }
      UpdatePc(node, pc, CanOpenAccess?.Invoke(pc.Id) ?? false);
    }
    foreach (var key in _pcs.Keys.Where(k => !keep.Contains(k)).ToList())
    {
      Children.Remove(_pcs[key].Root);
      _pcs.Remove(key);
    }

    var keepClouds = new HashSet<string>(StringComparer.Ordinal);
    foreach (var cloud in _model.Clouds)
    {
      var key = CloudProviderInfo.Key(cloud.Provider);
      keepClouds.Add(key);
      if (!_clouds.TryGetValue(key, out var node))
      {
        node = MakeCloud(cloud);
        _clouds[key] = node;
        Children.Add(node.Root);
      }
      UpdateCloud(node, cloud, CanOpenAccess?.Invoke(AccessTargets.ForProvider(cloud.Provider)) ?? false);
    }
    foreach (var key in _clouds.Keys.Where(k => !keepClouds.Contains(k)).ToList())
    {
      Children.Remove(_clouds[key].Root);
      _clouds.Remove(key);
    }

    var keepPhones = new HashSet<string>(StringComparer.Ordinal);
    foreach (var phone in _model.Phones)
    {
      keepPhones.Add(phone.TargetId);
      if (!_phones.TryGetValue(phone.TargetId, out var node))
      {
        node = MakePhone(phone);
        _phones[phone.TargetId] = node;
        Children.Add(node.Root);
      }
      UpdatePhone(node, phone, CanOpenAccess?.Invoke(phone.TargetId) ?? false);
    }
    foreach (var key in _phones.Keys.Where(k => !keepPhones.Contains(k)).ToList())
    {
      Children.Remove(_phones[key].Root);
      _phones.Remove(key);
    }
  }

  /// <summary>
  /// The phone icon sits in a 26 px row above an optional name row. The right-click handler asks
  /// CanOpenAccess at click time and marks the event handled only when it raises
  /// TargetRightClicked.
  /// </summary>
  private PhoneNode MakePhone(RingPhone ph)
  {
    var node = new PhoneNode { Key = ph.TargetId };
    var root = new Grid { Background = Clear, SnapsToDevicePixels = true, Tag = "ring-phone" };
    root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });
    root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    ToolTipService.SetShowDuration(root, 30000);
    ToolTipService.SetInitialShowDelay(root, 250);
    var icon = new Grid { Width = 16, Height = 26, HorizontalAlignment = HorizontalAlignment.Center };
    icon.Children.Add(new Border { Background = CardBack, CornerRadius = new CornerRadius(4), Margin = new Thickness(-1) });
    icon.Children.Add(FloSyncView.PhoneGlyph(14, 22, PurpleText, PurpleSoft));
    node.Dot = new Ellipse
    {
      Width = 7,
      Height = 7,
      Fill = Green,
      Stroke = CardBack,
      StrokeThickness = 1,
      HorizontalAlignment = HorizontalAlignment.Right,
      VerticalAlignment = VerticalAlignment.Bottom,
      Margin = new Thickness(0, 0, -3, 0),
    };
    icon.Children.Add(node.Dot);
    root.Children.Add(icon);
    node.Name = new TextBlock
    {
      FontSize = 10.5,
      Foreground = Grey,
      TextAlignment = TextAlignment.Center,
      TextTrimming = TextTrimming.CharacterEllipsis,
      MaxWidth = 68,
    };
    var label = LabelBox(node.Name, new Thickness(2, 1, 2, 0));
    Grid.SetRow(label, 1);
    root.Children.Add(label);
    node.Root = root;
    Panel.SetZIndex(root, 3);
    var target = ph.TargetId;
    root.MouseRightButtonUp += (_, e) =>
    {
      if (CanOpenAccess?.Invoke(target) != true) return;
      e.Handled = true;
      TargetRightClicked?.Invoke(target, root);
    };
    return node;
  }

  /// <summary>
  /// An offline phone turns its dot grey and drops to half opacity. The root tooltip is written
  /// only when the text changes.
  /// </summary>
  private static void UpdatePhone(PhoneNode n, RingPhone ph, bool opens)
  {
    SetText(n.Name, ph.Label);
    n.Dot.Fill = ph.Online ? Green : LightGrey;
    n.Root.Opacity = ph.Online ? 1 : 0.5;
    var tip = opens ? ph.Tooltip + "\nRight-click to see the folders it may open." : ph.Tooltip;
    if (n.Tip != tip)
    {
      n.Tip = tip;
      n.Root.ToolTip = tip;
    }
  }

  /// <summary>
  /// The right-click handler checks access at click time. The left-click handler marks the event
  /// handled only when a ComputerClicked subscriber exists.
  /// </summary>
  private Node MakePc(RingPc pc)
  {
    var n = new Node { Key = pc.Id, IsServer = pc.IsServer };
    BuildPcNode(n, FloSyncView.Icon(pc.IsServer ? "device-server-48.png" : "device-pc-48.png", 44, PurpleSoft, 8));
    var id = pc.Id;
    n.Root.MouseRightButtonUp += (_, e) =>
    {
      if (CanOpenAccess?.Invoke(id) != true) return;
      e.Handled = true;
      TargetRightClicked?.Invoke(id, n.Root);
    };
    n.Root.MouseLeftButtonUp += (_, e) =>
    {
      if (ComputerClicked == null) return;
      e.Handled = true;
      ComputerClicked.Invoke(id, n.Root);
    };
    return n;
  }

  /// <summary>
  /// The node outlives each model, so the left-click handler looks the provider up in the current
  /// _model and fires CloudClicked only when it can connect.
  /// </summary>
  private Node MakeCloud(RingCloud c)
  {
    var n = new Node { Key = CloudProviderInfo.Key(c.Provider) };
    BuildCloudNode(n, FloSyncLogos.Create(c.Provider, 56, 44));
    var provider = c.Provider;
    n.Root.MouseLeftButtonUp += (_, _) =>
    {
      var current = _model.Clouds.FirstOrDefault(x => x.Provider == provider);
      if (current != null && current.CanConnect) CloudClicked?.Invoke(provider);
    };
    var target = AccessTargets.ForProvider(provider);
    n.Root.MouseRightButtonUp += (_, e) =>
    {
      if (CanOpenAccess?.Invoke(target) != true) return;
      e.Handled = true;
      TargetRightClicked?.Invoke(target, n.Root);
    };
    return n;
  }

  /// <summary>
  /// Creates the name and sub text blocks with a 96 px cap, later replaced by SetNodeWidth. It also
  /// sets the tooltip timings and puts the root at z-index 2, under labels and phones.
  /// </summary>
  private static void StyleNode(Node n, Grid root)
  {
    ToolTipService.SetShowDuration(root, 30000);
    ToolTipService.SetInitialShowDelay(root, 250);
    n.Name = new TextBlock
    {
      FontSize = 12,
      FontWeight = FontWeights.SemiBold,
      Foreground = Ink,
      TextAlignment = TextAlignment.Center,
      TextTrimming = TextTrimming.CharacterEllipsis,
    };
    n.Sub = new TextBlock
    {
      FontSize = 10.5,
      Foreground = Grey,
      TextAlignment = TextAlignment.Center,
      TextTrimming = TextTrimming.CharacterEllipsis,
    };
    n.Name.MaxWidth = n.Sub.MaxWidth = 96;
    n.Root = root;
    Panel.SetZIndex(root, 2);
  }

  private static Border LabelBox(TextBlock t, Thickness margin) => new()
  {
    Background = LabelBack,
    CornerRadius = new CornerRadius(3),
    Padding = new Thickness(3, 0, 3, 0),
    HorizontalAlignment = HorizontalAlignment.Center,
    Margin = margin,
    Child = t,
  };

  /// <summary>
  /// Stacks a 44 px tile over name and sub rows in an 82 px root. The tile holds the background,
  /// the 38 px icon, a status dot at the bottom right, a health dot at the top right and the
  /// collapsed pause badge at the top left.
  /// </summary>
  private static void BuildPcNode(Node n, FrameworkElement icon)
  {
    var root = new Grid { Background = Clear, Height = 82, SnapsToDevicePixels = true };
    root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
    root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    StyleNode(n, root);
    var tile = new Grid { Width = 44, Height = 44, HorizontalAlignment = HorizontalAlignment.Center };
    n.IconBack = new Border { CornerRadius = new CornerRadius(10), Background = Tile, BorderBrush = Clear, BorderThickness = new Thickness(2) };
    tile.Children.Add(n.IconBack);
    icon.HorizontalAlignment = HorizontalAlignment.Center;
    icon.VerticalAlignment = VerticalAlignment.Center;
    icon.Margin = new Thickness(0);
    icon.Width = icon.Height = 38;
    tile.Children.Add(icon);
    n.Dot = new Ellipse
    {
      Width = 10,
      Height = 10,
      Fill = Green,
      Stroke = CardBack,
      StrokeThickness = 1.5,
      HorizontalAlignment = HorizontalAlignment.Right,
      VerticalAlignment = VerticalAlignment.Bottom,
    };
    tile.Children.Add(n.Dot);
    n.Alert = new Ellipse
    {
      Width = 11,
      Height = 11,
      Fill = Red,
      Stroke = CardBack,
      StrokeThickness = 1.5,
      HorizontalAlignment = HorizontalAlignment.Right,
      VerticalAlignment = VerticalAlignment.Top,
      Visibility = Visibility.Collapsed,
      Tag = "health-dot",
    };
    ToolTipService.SetShowDuration(n.Alert, 30000);
    ToolTipService.SetInitialShowDelay(n.Alert, 150);
    tile.Children.Add(n.Alert);
    var badge = BoltBadge(16, "pause-badge");
    badge.HorizontalAlignment = HorizontalAlignment.Left;
    badge.VerticalAlignment = VerticalAlignment.Top;
    badge.Visibility = Visibility.Collapsed;
    n.PauseBadge = badge;
    tile.Children.Add(badge);
    root.Children.Add(tile);
    var name = LabelBox(n.Name, new Thickness(2, 2, 2, 0));
    var sub = LabelBox(n.Sub, new Thickness(2, 0, 2, 0));
    Grid.SetRow(name, 1);
    Grid.SetRow(sub, 2);
    root.Children.Add(name);
    root.Children.Add(sub);
  }

  /// <summary>
  /// Puts the labels, aligned to the bottom, in the 58 px top row and the logo in the 44 px row
  /// below. The placeholders fill Node fields that a cloud never shows and are never added to the
  /// tree. A fixed line height keeps the sub row's height steady.
  /// </summary>
  private static void BuildCloudNode(Node n, FrameworkElement logo)
  {
    var root = new Grid { Background = Clear, Height = 102, SnapsToDevicePixels = true };
    root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) });
    root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
    StyleNode(n, root);
    n.IconBack = new Border();
    n.Dot = new Ellipse { Visibility = Visibility.Collapsed };
    n.Alert = new Ellipse { Visibility = Visibility.Collapsed };
    n.PauseBadge = new Border { Visibility = Visibility.Collapsed };
    n.Sub.LineHeight = 14;
    n.Sub.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
    var name = LabelBox(n.Name, new Thickness(2, 0, 2, 0));
    var sub = LabelBox(n.Sub, new Thickness(2, 0, 2, 0));
    var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center };
    labels.Children.Add(name);
    labels.Children.Add(sub);
    Grid.SetRow(labels, 0);
    logo.HorizontalAlignment = HorizontalAlignment.Center;
    logo.VerticalAlignment = VerticalAlignment.Center;
    Grid.SetRow(logo, 1);
    root.Children.Add(labels);
    root.Children.Add(logo);
  }

  private static void SetText(TextBlock t, string s)
  {
    if (t.Text != s) t.Text = s;
  }

  private static void SetTip(Node n, string tip)
  {
    if (n.Tip != tip)
    {
      n.Tip = tip;
      n.Root.ToolTip = tip;
    }
  }

  /// <summary>
  /// The sub colour goes red when paused, purple for this computer, and grey otherwise. The pause
  /// badge shows only when the PC is paused and not removed. Opacity is 0.35 for removed, 0.5 for
  /// offline and 1 for online. The health dot and its tooltip follow IssueCount.
  /// </summary>
  private static void UpdatePc(Node n, RingPc pc, bool opens)
  {
    SetText(n.Name, pc.Label);
    SetText(n.Sub, pc.SubLabel);
    n.Sub.Foreground = pc.Paused ? Red : pc.IsThis ? PurpleText : Grey;
    var badge = pc.Paused && !pc.Removed ? Visibility.Visible : Visibility.Collapsed;
    if (n.PauseBadge.Visibility != badge) n.PauseBadge.Visibility = badge;
    n.Sub.FontWeight = pc.IsThis ? FontWeights.SemiBold : FontWeights.Normal;
    n.Dot.Fill = pc.Online ? Green : LightGrey;
    n.Root.Opacity = pc.Removed ? 0.35 : pc.Online ? 1 : 0.5;
    n.IconBack.Background = pc.IsThis ? PurpleSoft : Tile;
    n.IconBack.BorderBrush = pc.IsThis ? Purple : Clear;
    n.Root.Cursor = Cursors.Hand;
    SetTip(n, pc.Tooltip + "\n" + ClickHint + (opens ? " " + RightClickHint : ""));
    var alert = pc.IssueCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    if (n.Alert.Visibility != alert) n.Alert.Visibility = alert;
    var alertTip = pc.IssueCount > 0 ? pc.IssueTip : null;
    if (!Equals(n.Alert.ToolTip, alertTip)) n.Alert.ToolTip = alertTip;
  }

  /// <summary>
  /// The sub text goes red on a problem, purple and semibold when the cloud can connect or is
  /// syncing, and is underlined only when it can connect. The hand cursor likewise appears only
  /// when a click would raise CloudClicked.
  /// </summary>
  private static void UpdateCloud(Node n, RingCloud c, bool opens)
  {
    SetText(n.Name, c.Name);
    SetText(n.Sub, c.Sub);
    n.Sub.Foreground = c.Problem ? Red : c.CanConnect || c.Syncing ? PurpleText : Grey;
    n.Sub.FontWeight = c.CanConnect || c.Syncing ? FontWeights.SemiBold : FontWeights.Normal;
    n.Sub.TextDecorations = c.CanConnect ? TextDecorations.Underline : null;
    n.Root.Opacity = c.Faint ? 0.45 : 1;
    n.Root.Cursor = c.CanConnect ? Cursors.Hand : Cursors.Arrow;
    SetTip(n, opens ? c.Tooltip + "\n" + RightClickHint : c.Tooltip);
  }
}
