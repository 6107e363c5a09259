/*
 * Handles a traffic tile's speed history and builds the per-entry panel that shows which programs,
 * and which remote addresses, are using traffic. ClearTileSpeedHistory and SpeedHoursClick apply a
 * user choice and then call back so the caller can redraw. WhoView holds the panel's controls in
 * pooled rows, kept in parallel lists indexed by row number. Render reads the entry's connections
 * from owner._whoNow, groups them into programs, keeps or picks a selection, and fills both
 * tables. It then measures text to size the address columns through FitAddrColumns. OnTick
 * re-renders, and StopTimer stops the timer field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfBrushes = System.Windows.Media.Brushes;
using Microsoft.Win32;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Wpf.Ui.Controls;
using WpfApp = System.Windows.Application;
using WpfMenu = System.Windows.Controls.ContextMenu;
using WpfPoint = System.Windows.Point;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using TextBlock = System.Windows.Controls.TextBlock;

namespace MihomoLauncher.Views
{
public partial class MainWindow : FluentWindow
{
  /// <summary>
  /// Does nothing if the user declines the danger-styled dialog. Otherwise it clears the history
  /// stored under entry.Id, logs the tile name and calls refresh so the caller redraws.
  /// </summary>
  private async void ClearTileSpeedHistory(Window win, AppEntry entry, Action refresh)
  {
    // The all-traffic entry is shown under a localized name rather than its stored Name.
    var name = entry.IsAllTraffic ? AllTrafficName() : entry.Name;
    if (!await OverlayDialog.ConfirmAsync(win, Loc.T("Main_SpeedClearTitle"), Loc.T("Main_SpeedClearBody", name),
        Loc.T("Main_SpeedClearOk"), Loc.T("Set_BtnCancel"), ControlAppearance.Danger)) return;
    SpeedHistory.Clear(entry.Id);
    Log.Info("Скорость: история плитки «" + name + "» очищена.");
    refresh();
  }

  /// <summary>
  /// Each returned handler captures one pick. Marking the event handled keeps the click from
  /// reaching handlers further up the tree.
  /// </summary>
  private static MouseButtonEventHandler SpeedHoursClick(int pick, Action<int> setHours, Action refresh)
  {
    return (s, e) =>
    {
      e.Handled = true;
      setHours(pick);
      refresh();
    };
  }

  private sealed class WhoView
  {
    public ScrollViewer progScroll;
    public Border progHeader;
    public List<Border> progRows;
    public GridLength[] progCols;
    public List<WhoProg> progs;
    public MainWindow owner;
    public Window win;
    /// <summary>
    /// Holds the Key of the selected program, or null when there are no programs. It survives
    /// across renders, so the selection persists while data refreshes.
    /// </summary>
    public string selected;
    public Action refresh;
    public List<TextBlock> progName;
    public List<TextBlock> progSub;
    public List<TextBlock> progDown;
    public StackPanel progBody;
    public AppEntry entry;
    public ScrollViewer addrScroll;
    /// <summary>
    /// want and least are the preferred and minimum widths of the three flexible address columns,
    /// which WhoFit shares out.
    /// </summary>
    public double[] want;
    public double[] least;
    public List<Grid> aGrids;
    public Border addrHeader;
    public List<Border> aRows;
    public GridLength[] addrCols;
    public StackPanel addrBody;
    public List<TextBlock> aHost;
    public List<TextBlock> aIp;
    public List<Border> aCc;
    public List<TextBlock> aCcText;
    public List<TextBlock> aPlace;
    public List<TextBlock> aIsp;
    public List<TextBlock> aDown;
    public List<TextBlock> aUp;
    public TextBlock exitText;
    public TextBlock leftHead;
    public Action<int> progStripes;
    public TextBlock rightHead;
    public Action<int> addrStripes;
    public TextBlock empty;
    public DispatcherTimer timer;

    /// <summary>
    /// Only width changes matter. When a scrollbar appears or disappears, the header gutter is
    /// resynced so header columns stay aligned with the rows.
    /// </summary>
    internal void OnProgScrollChanged(object s, ScrollChangedEventArgs e)
    {
      if (e.ViewportWidthChange != 0)
        SyncGutter(progScroll, (Grid)progHeader.Child);
    }

    internal void AddProgRow()
    {
      // The row index is fixed at creation. The click handler reads progs[idx] at click time, so a
      // row acts on whichever program currently fills that slot.
      int idx = progRows.Count;
      var name = Cell(13, Theme.TextPrimary, FontWeights.SemiBold);
      var sub = Cell(11, Theme.TextMuted, null);
      var down = Num();
      var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
      stack.Children.Add(name);
      stack.Children.Add(sub);
      var row = Row(progCols, idx, new UIElement[] { stack, down });
      row.Cursor = Cursors.Hand;
      row.MouseLeftButtonDown += (s, e) =>
      {
        // Filler rows beyond the current program count ignore clicks.
        if (idx >= progs.Count) return;
        var prog = progs[idx];
        e.Handled = true;
        // The first click of a double-click has already selected the program, so the second click
        // only opens its location.
        if (e.ClickCount >= 2)
        {
          owner.ShowInExplorer(win, prog);
          return;
        }
        selected = prog.Key;
        refresh?.Invoke();
      };
      progRows.Add(row);
      progName.Add(name);
      progSub.Add(sub);
      progDown.Add(down);
      progBody.Children.Add(row);
    }

    internal void OnTileWhoClick(object s, MouseButtonEventArgs e)
    {
      e.Handled = true;
      owner.OpenSpeedWhoWindow(entry, selected);
    }

    internal void FitAddrColumns()
    {
      // ViewportWidth excludes a visible scrollbar. ActualWidth is the fallback before layout has
      // set a viewport, and nothing is fitted while both are zero.
      double width = addrScroll.ViewportWidth > 0 ? addrScroll.ViewportWidth : addrScroll.ActualWidth;
      if (width <= 0) return;
      // Fixed amounts and the gutter are taken off the viewport width, and WhoFit divides what
      // remains among the three flexible columns.
      double[] widths = WhoFit(want, least, width - 8 - 58 - 52 - Gutter);
      // Only the first three columns of each row grid are resized; the others keep the widths from
      // addrCols.
      foreach (var grid in aGrids)
        for (int i = 0; i < 3; i++)
          grid.ColumnDefinitions[i].Width = new GridLength(widths[i]);
      SyncGutter(addrScroll, (Grid)addrHeader.Child);
    }

    internal void OnAddrSizeChanged(object s, SizeChangedEventArgs e)
    {
      FitAddrColumns();
    }

    internal void OnAddrScrollChanged(object s, ScrollChangedEventArgs e)
    {
      if (e.ViewportWidthChange != 0)
        FitAddrColumns();
    }

    /// <summary>
    /// Every list is appended once per row in the same order, so index n names the same row in all
    /// of them.
    /// </summary>
    internal void AddAddrRow()
    {
      int idx = aRows.Count;
      var host = Cell(12.5, Theme.TextPrimary, FontWeights.SemiBold);
      var ip = Cell(11, Theme.TextMuted, null);
      ip.FontFamily = WhoMono;
      var hostStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
      hostStack.Children.Add(host);
      hostStack.Children.Add(ip);
      // The badge starts empty. Render sets its text through ccText and hides it when no country
      // is known.
      var cc = CountryBadge("");
      cc.Margin = new Thickness(0, 0, 6, 0);
      var ccText = (TextBlock)cc.Child;
      var place = Cell(12, Theme.TextPrimary, null);
      var where = new DockPanel { VerticalAlignment = VerticalAlignment.Center, LastChildFill = true };
      DockPanel.SetDock(cc, Dock.Left);
      where.Children.Add(cc);
      where.Children.Add(place);
      var isp = Cell(12, Theme.TextSecondary, null);
      var down = Num();
      var up = Num();
      up.Foreground = Theme.TextSecondary;
      var row = Row(addrCols, idx, new UIElement[] { hostStack, where, isp, new Border(), down, up });
      addrBody.Children.Add(row);
      aRows.Add(row);
      aGrids.Add((Grid)row.Child);
      aHost.Add(host);
      aIp.Add(ip);
      aCc.Add(cc);
      aCcText.Add(ccText);
      aPlace.Add(place);
      aIsp.Add(isp);
      aDown.Add(down);
      aUp.Add(up);
    }

    internal void Render()
    {
      owner.RenderExit(entry, exitText);
      List<WhoConn> now;
      // A missing or null list is treated as no connections, which leads to the empty-state text
      // below.
      if (!owner._whoNow.TryGetValue(entry.Id, out now) || now == null)
        now = new List<WhoConn>();

      // Grouping ignores case. The name comes from the first connection, and the path from the
      // first non-empty path. Summed w.Down and w.Up are the displayed speeds, while Bytes (C.Down
      // + C.Up) is used only for ordering, with ties sorted by name.
      progs = now
        .GroupBy(w => ProgKey(w.C), StringComparer.OrdinalIgnoreCase)
        .Select(g => new WhoProg
        {
          Key = g.Key,
          Name = g.First().C.Process.Length > 0 ? g.First().C.Process : Loc.T("Main_WhoUnknownProc"),
          Path = g.Select(w => w.C.ProcessPath).FirstOrDefault(p => !string.IsNullOrEmpty(p)) ?? "",
          Conns = g.ToList(),
          Open = g.Count(w => !w.Closed),
          Down = g.Sum(w => w.Down),
          Up = g.Sum(w => w.Up),
          Bytes = g.Sum(w => w.C.Down + w.C.Up)
        })
        .OrderByDescending(p => p.Bytes)
        .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
        .ToList();

      // If the selected program has disappeared, selection falls back to the busiest one, or to
      // null when the list is empty.
      if (selected == null || !progs.Any(p => p.Key == selected))
        selected = progs.Count > 0 ? progs[0].Key : null;

      leftHead.Text = Loc.T("Main_WhoPrograms") + (progs.Count > 0 ? " · " + progs.Count : "");
      // At least WhoRows rows are shown so the table keeps its height. With fewer programs, the
      // extra rows stay blank.
      int progShown = Math.Max(WhoRows, progs.Count);
      progStripes?.Invoke(progShown);
      while (progRows.Count < progShown)
        AddProgRow();

      // The loop covers every pooled row. Rows past progShown are collapsed rather than removed,
      // so they can be reused later.
      for (int k = 0; k < progRows.Count; k++)
      {
        progRows[k].Visibility = k < progShown ? Visibility.Visible : Visibility.Collapsed;
        var p = k < progs.Count ? progs[k] : null;
        progName[k].Text = p?.Name ?? "";
        progSub[k].Text = p == null ? "" : p.Open > 0 ? Loc.T("Main_WhoConns", p.Open) : Loc.T("Main_WhoClosed");
        progRows[k].Opacity = p != null && p.Open == 0 ? 0.5 : 1.0;
        SetSpeed(progDown[k], p?.Down);
        // The selection background overrides the stripe that odd rows otherwise get.
        progRows[k].Background = p != null && p.Key == selected ? Theme.SelectionBg : k % 2 == 1 ? WhoStripe : WpfBrushes.Transparent;
        progRows[k].ToolTip = p == null ? null : (p.Path.Length > 0 ? p.Path + "\n\n" : "") + Loc.T("Main_WhoTipOpen");
        progRows[k].Cursor = p == null ? null : Cursors.Hand;
      }

      var prog = progs.FirstOrDefault(p => p.Key == selected);
      // Only the selected program's connections are grouped by address. The same case-insensitive
      // grouping and byte ordering apply.
      var addrs = prog == null ? new List<WhoAddr>() : prog.Conns
        .GroupBy(w => AddrKey(w.C), StringComparer.OrdinalIgnoreCase)
        .Select(g =>
        {
          var c = g.First().C;
          return new WhoAddr
          {
            Host = c.Host.Length > 0 ? c.Host : c.SniffHost,
            Ip = g.Select(w => w.C.DestIp).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "",
            Port = c.Port,
            Network = c.Network,
            Count = g.Count(),
            Open = g.Count(w => !w.Closed),
            Down = g.Sum(w => w.Down),
            Up = g.Sum(w => w.Up),
            Bytes = g.Sum(w => w.C.Down + w.C.Up)
          };
        })
        .OrderByDescending(a => a.Bytes)
        .ThenBy(a => a.Host, StringComparer.OrdinalIgnoreCase)
        .ToList();

      // The header is rebuilt on every render, so old runs are cleared first.
      rightHead.Inlines.Clear();
      if (prog != null)
      {
        rightHead.Inlines.Add(new Run(prog.Name) { Foreground = Theme.TextPrimary });
        rightHead.Inlines.Add(new Run("  ·  " + (prog.Open > 0 ? Loc.T("Main_WhoConns", prog.Open) : Loc.T("Main_WhoClosed"))
            + "  ·  ↓ " + Mbit(prog.Down) + "  ↑ " + Mbit(prog.Up) + " " + Loc.T("Main_SpeedMbit"))
          { Foreground = Theme.TextSecondary, FontWeight = FontWeights.Normal });
      }
      else
      {
        rightHead.Inlines.Add(new Run(Loc.T("Main_WhoWhere")) { Foreground = Theme.TextPrimary });
      }

      string asnPath = owner.AsnPath;
      int addrShown = Math.Max(WhoRows, addrs.Count);
      addrStripes?.Invoke(addrShown);
      while (aRows.Count < addrShown)
        AddAddrRow();

      for (int n = 0; n < aRows.Count; n++)
      {
        aRows[n].Visibility = n < addrShown ? Visibility.Visible : Visibility.Collapsed;
        var a = n < addrs.Count ? addrs[n] : null;
        if (a == null)
        {
          // Blank rows are wiped so values from an earlier render don't linger.
          aHost[n].Text = aIp[n].Text = aPlace[n].Text = aIsp[n].Text = "";
          aCc[n].Visibility = Visibility.Collapsed;
          aRows[n].Opacity = 1.0;
          SetSpeed(aDown[n], null);
          SetSpeed(aUp[n], null);
          aHost[n].ToolTip = aPlace[n].ToolTip = aIsp[n].ToolTip = null;
          continue;
        }

        bool named = !string.IsNullOrEmpty(a.Host);
        // For example, a host with three connections shows "host  ×3". With neither a name nor an
        // IP, it shows "—".
        aHost[n].Text = (named ? a.Host : a.Ip.Length > 0 ? a.Ip : "—") + (a.Count > 1 ? "  ×" + a.Count : "");
        aHost[n].ToolTip = (named ? a.Host : Loc.T("Main_WhoNoName")) + (a.Open == 0 ? "\n" + Loc.T("Main_WhoClosedTip") : "");
        aRows[n].Opacity = a.Open == 0 ? 0.5 : 1.0;
        bool udp = string.Equals(a.Network, "udp", StringComparison.OrdinalIgnoreCase);
        // A named row shows ip:port on its second line. An unnamed row already shows the IP above,
        // so only the port and protocol are added, for example the port text plus " · UDP".
        if (named)
          aIp[n].Text = a.Ip + (a.Ip.Length > 0 && a.Port.Length > 0 ? ":" + a.Port : "") + (udp ? " · UDP" : "");
        else
          aIp[n].Text = (a.Port.Length > 0 ? Loc.T("Main_WhoPort", a.Port) : "") + (udp ? (a.Port.Length > 0 ? " · " : "") + "UDP" : "");

        // The lookup runs only for a known IP. If it yields no place, a private address is
        // labelled local and anything else shows a dash.
        GeoInfo geo = a.Ip.Length > 0 ? GeoIpService.Lookup(a.Ip) : null;
        string place = GeoIpService.PlaceOf(geo);
        if (place.Length == 0)
          place = a.Ip.Length == 0 ? "—" : IsPrivate(a.Ip) ? Loc.T("Main_WhoLocal") : "—";
        aPlace[n].Text = place;
        aPlace[n].ToolTip = place;

        string country = geo?.IsoCode ?? "";
        aCcText[n].Text = country;
        aCc[n].Visibility = country.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The ISP comes from the ASN database at owner.AsnPath and is shown as a dash when empty.
        string isp = a.Ip.Length > 0 ? GeoIpService.OrgOf(a.Ip, asnPath) : "";
        aIsp[n].Text = isp.Length > 0 ? isp : "—";
        aIsp[n].ToolTip = isp.Length > 0 ? isp : null;
        SetSpeed(aDown[n], a.Down);
        SetSpeed(aUp[n], a.Up);
      }

      // want is rebuilt on every render. It starts from the header label widths, takes the widest
      // measured row text, and adds 32 to the place column when a badge is visible. Each column
      // then gets 16 of padding.
      want[0] = owner.WhoTextWidth(Loc.T("Main_WhoColAddr"), 11.5, FontWeights.Normal, null);
      want[1] = owner.WhoTextWidth(Loc.T("Main_WhoColWhere"), 11.5, FontWeights.Normal, null);
      want[2] = owner.WhoTextWidth(Loc.T("Main_WhoColIsp"), 11.5, FontWeights.Normal, null);
      for (int i = 0; i < addrs.Count; i++)
      {
        want[0] = Math.Max(want[0], Math.Max(owner.WhoTextWidth(aHost[i].Text, 12.5, FontWeights.SemiBold, null),
          owner.WhoTextWidth(aIp[i].Text, 11, FontWeights.Normal, WhoMono)));
        double badge = aCc[i].Visibility == Visibility.Visible ? 32 : 0;
        want[1] = Math.Max(want[1], badge + owner.WhoTextWidth(aPlace[i].Text, 12, FontWeights.Normal, null));
        want[2] = Math.Max(want[2], owner.WhoTextWidth(aIsp[i].Text, 12, FontWeights.Normal, null));
      }
      for (int i = 0; i < 3; i++)
        want[i] += 16;
      // Refitting runs after want is updated so the new widths take effect in this render.
      FitAddrColumns();

      // Nothing is shown when a program is selected. Otherwise the text is the "none" message when
      // owner._mihomo is null, a wait message before the first measurement, or the "none" message
      // plus the last recorded program and time if one exists.
      if (prog != null)
        empty.Text = "";
      else if (owner._mihomo == null)
        empty.Text = Loc.T("Main_WhoNone");
      else if (!owner._whoMeasured)
        empty.Text = Loc.T("Main_WhoWait");
      else
      {
        WhoSeen seen;
        empty.Text = Loc.T("Main_WhoNone") + (owner._whoLast.TryGetValue(entry.Id, out seen)
          ? "\n" + Loc.T("Main_WhoLast", WhenText(seen.At), seen.Process) : "");
      }
      empty.Visibility = empty.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void OnTick(object s, EventArgs e)
    {
      Render();
    }

    /// <summary>
    /// Only the stored timer is stopped.
    /// </summary>
    internal void StopTimer()
    {
      timer.Stop();
    }
  }
}
}
