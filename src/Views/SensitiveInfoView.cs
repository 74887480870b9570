/*
 * A WinForms page that collects files from drops, file pickers or recursive folder walks, inspects
 * each one on a background thread through SensitiveInfoService, lets the user pick metadata
 * categories, and writes cleaned copies to an output folder. All real state lives in fields
 * (items, activeItem, selectedCategories, chosenOutput, busy). After each add, remove, clear or
 * run, RebuildWorkspace recreates the cards from that state, so control fields such as fileList
 * and summary are replaced each time. The busy flag gates the handlers while Task.Run work is in
 * flight. SetBusy toggles it, and a rebuild in a finally block redraws afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CysaLin.Services;
using CysaLin.UI;

#nullable enable

namespace CysaLin.Views;

/// <summary>
/// Hosts the page inside a ModernScrollHost and reports IsBusy through IBusyView, so the host can
/// see whether a background inspection or removal is running.
/// </summary>
internal sealed class SensitiveInfoView : UserControl, IBusyView
{
	private readonly AppSettings settings;
	private readonly ModernScrollHost scroll;
	private readonly TableLayoutPanel page;
	private readonly TableLayoutPanel workspace;
	/// <summary>
	/// Source of truth for the file cards, kept sorted by FileName after each add; paths are unique
	/// within it, compared case-insensitively.
	/// </summary>
	private readonly List<SensitiveFileItem> items = new();
	/// <summary>
	/// Category buttons are cached across rebuilds, so each button's highlight matches
	/// selectedCategories without being recomputed.
	/// </summary>
	private readonly Dictionary<SensitiveInfoCategory, UiButton> categoryButtons = new();
	/// <summary>
	/// These control fields point at the current rebuild's controls; the card fields stay null
	/// while items is empty, and the refresh methods skip them then.
	/// </summary>
	private DropZone? dropZone;
	private ResourceCardList? fileList;
	private TableLayoutPanel? detailsBody;
	private Label? summary;
	private UiButton? removeButton;
	private PathField? output;
	/// <summary>
	/// Holds the folder typed or picked in the output field, so a rebuild does not reset it to the
	/// default.
	/// </summary>
	private string chosenOutput = string.Empty;
	/// <summary>
	/// Defaults to four of the five categories offered by BuildCategoryCard; Time starts
	/// unselected.
	/// </summary>
	private SensitiveInfoCategory selectedCategories = SensitiveInfoCategory.Identity |
	                                                                      SensitiveInfoCategory.DeviceSoftware |
	                                                                      SensitiveInfoCategory.Location |
	                                                                      SensitiveInfoCategory.ContentProperties;
	/// <summary>
	/// The item shown in the details card, independent of which items are checked for removal.
	/// </summary>
	private SensitiveFileItem? activeItem;
	private bool busy;

	public bool IsBusy => busy;
	public event EventHandler? BackRequested;

	public SensitiveInfoView(AppSettings settings)
	{
		this.settings = settings;
		// Double-buffered user painting avoids flicker while the workspace rows are torn down and
		// rebuilt.
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
		         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		BackColor = Theme.Window;
		AutoScaleDimensions = new SizeF(96, 96);
		AutoScaleMode = AutoScaleMode.Dpi;

		scroll = new ModernScrollHost { Dock = DockStyle.Fill };
		page = NewStack();
		workspace = NewStack();

		UiLayout.AddRow(page, UiFactory.ToolPageHeader("敏感信息去除", (_, _) => BackRequested?.Invoke(this, EventArgs.Empty)),
			Padding.Empty);
		UiLayout.AddRow(page, workspace, Padding.Empty);
		scroll.Content.Controls.Add(page);
		Controls.Add(scroll);

		// Viewport or DPI changes recompute the centered width, and any page growth updates the
		// scroll height, so content is never clipped.
		scroll.ViewportSizeChanged += (_, _) => LayoutPage();
		DpiChangedAfterParent += (_, _) => LayoutPage();
		page.SizeChanged += (_, _) => scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
		// With items empty, the first build shows only the expanded drop zone.
		RebuildWorkspace();
	}

	private void RebuildWorkspace()
	{
		using (UiLayout.SuspendRedraw(workspace))
		{
			// Old rows are cleared and the card fields nulled first, so a build with no items
			// leaves the refresh methods nothing stale to touch.
			UiLayout.ResetRows(workspace);
			fileList = null;
			detailsBody = null;
			summary = null;
			removeButton = null;

			// The drop zone is recreated on every build: it is expanded with a first-time prompt
			// when empty, and compact with a "continue adding" prompt otherwise.
			dropZone = new DropZone
			{
				Dock = DockStyle.Top,
				ExpandedEmptyState = items.Count == 0,
				Multiple = true,
				AllowDirectories = true,
				ShowFolderButton = true,
				AllowedExtensions = SensitiveInfoService.SupportedExtensions,
				Filter = SensitiveInfoService.SupportedFilter,
				DialogTitle = "选择文件",
				Prompt = items.Count == 0 ? "拖放文件到这里" : "继续添加文件",
				ActionText = "添加文件",
				FolderActionText = "添加文件夹"
			};
			dropZone.FilesChosen += async (_, paths) => await AddPathsAsync(paths);
			dropZone.FolderRequested += async (_, _) => await BrowseFolderAsync();
			dropZone.Enabled = !busy;
			UiLayout.AddRow(workspace, dropZone, new Padding(0, Theme.HeaderGap, 0, items.Count == 0 ? 24 : Theme.SectionGap));

			// The file, category, output, details and action cards only exist once at least one
			// file is loaded.
			if (items.Count > 0)
			{
				UiLayout.AddRow(workspace, BuildFileCard(), new Padding(0, 0, 0, Theme.SectionGap));
				UiLayout.AddRow(workspace, BuildCategoryCard(), new Padding(0, 0, 0, Theme.SectionGap));
				UiLayout.AddRow(workspace, BuildOutputCard(), new Padding(0, 0, 0, Theme.SectionGap));
				UiLayout.AddRow(workspace, BuildDetailsCard(), new Padding(0, 0, 0, Theme.SectionGap));
				UiLayout.AddRow(workspace, BuildActions(), new Padding(0, 0, 0, 24));
			}
		}

		// Refreshing after the redraw scope fills the new list, summary and details from the
		// current items and activeItem.
		RefreshFileList();
		RefreshDetails();
		LayoutPage();
	}

	private Control BuildFileCard()
	{
		SurfacePanel card = UiFactory.Card(18);
		TableLayoutPanel stack = NewStack(Theme.Surface);
		// A fixed 46 px header with the title in the stretching column and the right-anchored
		// summary in the auto-sized column.
		BufferedTableLayoutPanel header = new()
		{
			AutoSize = false,
			Height = 46,
			MinimumSize = new Size(0, 46),
			ColumnCount = 2,
			RowCount = 1,
			Dock = DockStyle.Top,
			BackColor = Theme.Surface,
			Margin = new Padding(0, 0, 0, 10),
			Padding = Padding.Empty
		};
		header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		header.Controls.Add(new Label
		{
			Text = "文件",
			AutoSize = false,
			Dock = DockStyle.Fill,
			Font = Theme.UiFont(10.3f, FontStyle.Bold),
			ForeColor = Theme.Text,
			BackColor = Theme.Surface,
			TextAlign = ContentAlignment.MiddleLeft,
			Margin = Padding.Empty
		}, 0, 0);
		// Stored in a field so UpdateSummary can rewrite the count text whenever a checkbox or
		// category changes.
		summary = new Label
		{
			AutoSize = true,
			Anchor = AnchorStyles.Right,
			Font = Theme.UiFont(8.8f, FontStyle.Bold),
			ForeColor = Theme.TextSecondary,
			BackColor = Theme.Surface,
			Margin = Padding.Empty
		};
		header.Controls.Add(summary, 1, 0);

		fileList = BuildFileList();
		UiLayout.AddRow(stack, header, Padding.Empty);
		UiLayout.AddRow(stack, fileList, Padding.Empty);
		card.Controls.Add(stack);
		return card;
	}

	private ResourceCardList BuildFileList()
	{
		ResourceCardList list = new()
		{
			Dock = DockStyle.Top,
			AllowActivation = true,
			MinimumSize = new Size(0, UiLayout.Scale(this, ResourceCardList.LogicalRowHeight))
		};
		// The handler only queues RemoveInputItem: that call rebuilds the workspace and replaces
		// this list, so it waits until the list's own event has returned.
		list.RemoveRequested += (_, row) =>
		{
			if (busy)
				return;
			if (row?.Tag is not SensitiveFileItem item)
				return;
			BeginInvoke(new Action(() => RemoveInputItem(item)));
		};
		// A checkbox change copies the row's Selected flag onto the item and also makes it the
		// active item shown in details.
		list.SelectionChanged += (_, row) =>
		{
			if (busy)
				return;
			if (row?.Tag is not SensitiveFileItem item)
				return;
			item.Selected = row.Selected;
			activeItem = item;
			list.SetActiveTag(item);
			UpdateSummary();
			RefreshDetails();
		};
		// Activation only changes which item the details card shows; it leaves Selected untouched.
		list.ActiveItemChanged += (_, row) =>
		{
			if (row?.Tag is not SensitiveFileItem item)
				return;
			activeItem = item;
			RefreshDetails();
		};
		return list;
	}

	private Control BuildCategoryCard()
	{
		SurfacePanel card = UiFactory.Card(20);
		TableLayoutPanel stack = NewStack(Theme.Surface);
		UiLayout.AddRow(stack, new Label
		{
			Text = "去除信息",
			AutoSize = true,
			Font = Theme.UiFont(10.3f, FontStyle.Bold),
			ForeColor = Theme.Text,
			BackColor = Theme.Surface,
			Margin = Padding.Empty
		}, new Padding(0, 0, 0, 14));
		BufferedFlowLayoutPanel buttons = new()
		{
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			FlowDirection = FlowDirection.LeftToRight,
			WrapContents = true,
			Dock = DockStyle.Top,
			BackColor = Theme.Surface,
			Margin = Padding.Empty,
			Padding = Padding.Empty
		};
		AddCategoryButton(buttons, SensitiveInfoCategory.Identity, "作者与身份");
		AddCategoryButton(buttons, SensitiveInfoCategory.DeviceSoftware, "设备与软件");
		AddCategoryButton(buttons, SensitiveInfoCategory.Location, "位置信息");
		AddCategoryButton(buttons, SensitiveInfoCategory.ContentProperties, "标题与文档属性");
		AddCategoryButton(buttons, SensitiveInfoCategory.Time, "时间信息");
		UiLayout.AddRow(stack, buttons, Padding.Empty);
		card.Controls.Add(stack);
		return card;
	}

	private void AddCategoryButton(Control parent, SensitiveInfoCategory category, string text)
	{
		// A cached button is reused unless it has been disposed; otherwise a new one is built
		// whose highlight comes from selectedCategories.
		if (!categoryButtons.TryGetValue(category, out UiButton? button) || button.IsDisposed)
		{
			button = new UiButton
			{
				Text = text,
				Tone = ButtonTone.Secondary,
				IsSelected = selectedCategories.HasFlag(category),
				MinimumSize = new Size(0, 42),
				Padding = new Padding(15, 7, 15, 7),
				Margin = new Padding(0, 0, 9, 9)
			};
			button.Click += (_, _) =>
			{
				// Toggling adds or clears just this flag, e.g. Identity|Location with Location
				// clicked leaves Identity. UpdateSummary then re-checks whether removal is
				// allowed.
				button.IsSelected = !button.IsSelected;
				if (button.IsSelected)
					selectedCategories |= category;
				else
					selectedCategories &= ~category;
				UpdateSummary();
			};
			categoryButtons[category] = button;
		}

		parent.Controls.Add(button);
	}

	private Control BuildDetailsCard()
	{
		SurfacePanel card = UiFactory.Card(20);
		TableLayoutPanel stack = NewStack(Theme.Surface);
		UiLayout.AddRow(stack, new Label
		{
			Text = "文件信息",
			AutoSize = true,
			Font = Theme.UiFont(10.3f, FontStyle.Bold),
			ForeColor = Theme.Text,
			BackColor = Theme.Surface,
			Margin = Padding.Empty
		}, new Padding(0, 0, 0, 12));
		detailsBody = new BufferedTableLayoutPanel
		{
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			ColumnCount = 2,
			RowCount = 0,
			Dock = DockStyle.Top,
			BackColor = Theme.Surface,
			Margin = Padding.Empty,
			Padding = Padding.Empty
		};
		// The name column is fixed at 150 px and the value column takes the rest; RefreshDetails
		// fills the rows.
		detailsBody.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
		detailsBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		UiLayout.AddRow(stack, detailsBody, Padding.Empty);
		card.Controls.Add(stack);
		return card;
	}

	private Control BuildOutputCard()
	{
		SurfacePanel card = UiFactory.Card(20);
		// The default folder is resolved from items[0], the alphabetically first file after
		// sorting.
		output = new PathField
		{
			PickFolder = true,
			Dock = DockStyle.Top,
			// A folder the user put in the field outlives the rebuilds; an empty field takes the default.
			Value = items.Count == 0 ? string.Empty : chosenOutput.Length > 0 ? chosenOutput : settings.ResolveOutputDirectory(items[0].Path)
		};
		// Every edit is mirrored into chosenOutput, including clearing it, which brings back the
		// default on the next build.
		output.ValueChanged += (_, _) => chosenOutput = output!.Value;
		card.Controls.Add(UiFactory.FieldBlock("清理副本保存到", output, Theme.Surface));
		return card;
	}

	private Control BuildActions()
	{
		// The 100% filler column pushes the two auto-sized buttons to the right edge.
		BufferedTableLayoutPanel actions = new()
		{
			AutoSize = false,
			Height = 48,
			MinimumSize = new Size(0, 48),
			ColumnCount = 3,
			RowCount = 1,
			Dock = DockStyle.Top,
			BackColor = Theme.Window,
			Margin = Padding.Empty,
			Padding = Padding.Empty,
			ColumnStyles = { new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(SizeType.AutoSize), new ColumnStyle(SizeType.AutoSize) }
		};
		UiButton clear = new()
		{
			Text = "清空",
			Tone = ButtonTone.Secondary,
			Margin = new Padding(0, 0, 10, 0),
			Enabled = !busy
		};
		clear.Click += (_, _) =>
		{
			if (busy)
				return;
			// Clearing drops all files but keeps the chosen categories and output folder.
			items.Clear();
			activeItem = null;
			RebuildWorkspace();
			scroll.SetScrollY(0);
		};
		removeButton = new UiButton
		{
			Text = busy ? "正在处理" : "去除已选信息",
			Tone = ButtonTone.Primary,
			Enabled = !busy && items.Any(item => item.Selected)
		};
		removeButton.Click += async (_, _) => await RemoveSelectedAsync();
		actions.Controls.Add(new BufferedPanel { Dock = DockStyle.Fill, BackColor = Theme.Window }, 0, 0);
		actions.Controls.Add(clear, 1, 0);
		actions.Controls.Add(removeButton, 2, 0);
		return actions;
	}

	private void RemoveInputItem(SensitiveFileItem item)
	{
		if (item is null || busy)
			return;
		items.Remove(item);
		// The active item is matched by reference or by path ignoring case; if it was removed, the
		// first remaining item becomes active, or null when the list is empty.
		if (ReferenceEquals(activeItem, item) || string.Equals(activeItem?.Path, item.Path, StringComparison.OrdinalIgnoreCase))
			activeItem = items.FirstOrDefault();
		RebuildWorkspace();
		if (items.Count == 0)
			scroll.SetScrollY(0);
	}

	private async Task AddPathsAsync(IEnumerable<string> paths)
	{
		if (busy)
			return;
		// Paths already in items are skipped, ignoring case, so dropping the same file twice adds
		// it once.
		List<string> candidates = DiscoverFiles(paths)
			.Where(path => !items.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase)))
			.ToList();
		// When nothing is new, the method returns without touching busy or rebuilding.
		if (candidates.Count == 0)
			return;
		SetBusy(true);
		try
		{
			// Inspection reads files, so it runs on the thread pool. Each candidate becomes one
			// SensitiveFileItem, possibly carrying an Error.
			List<SensitiveFileItem> inspected = await Task.Run(() => candidates.Select(SensitiveInfoService.Inspect).ToList());
			items.AddRange(inspected);
			// Sorting by display name with the current culture fixes the card order and which file
			// supplies the default output folder.
			items.Sort((left, right) => StringComparer.CurrentCultureIgnoreCase.Compare(left.FileName, right.FileName));
			// An existing active item is kept; only a missing one falls back to the first file.
			activeItem ??= items.FirstOrDefault();
		}
		finally
		{
			// Busy is cleared and the page rebuilt even if inspection throws.
			SetBusy(false);
			RebuildWorkspace();
		}
	}

	private async Task BrowseFolderAsync()
	{
		using FolderBrowserDialog dialog = new() { Description = "添加文件夹", ShowNewFolderButton = false };
		// The chosen folder is passed as a single path; DiscoverFiles expands it recursively.
		if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
			await AddPathsAsync([dialog.SelectedPath]);
	}

	private IEnumerable<string> DiscoverFiles(IEnumerable<string>? paths)
	{
		// Lookup ignores case, and entries must carry the leading dot that Path.GetExtension
		// returns.
		HashSet<string> supported = new(SensitiveInfoService.SupportedExtensions, StringComparer.OrdinalIgnoreCase);
		List<string> result = [];
		foreach (string path in paths ?? Enumerable.Empty<string>())
		{
			// Existing files with a supported extension are taken as full paths. Other files and
			// paths that are neither file nor folder are silently dropped.
			if (File.Exists(path) && supported.Contains(Path.GetExtension(path)))
				result.Add(Path.GetFullPath(path));
			else if (Directory.Exists(path))
			{
				try
				{
					// Folders are walked through all subdirectories. An exception during the walk
					// is swallowed, so the remaining paths still load.
					result.AddRange(Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories)
						.Where(file => supported.Contains(Path.GetExtension(file))));
				}
				catch
				{
				}
			}
			// The cap is only checked after each whole path, so one large folder can overshoot it.
			if (result.Count >= FileTypePolicy.MaxBatchFiles)
				break;
		}
		// Distinct runs before Take so duplicates do not use up slots. For example, with the cap
		// at N, a folder yielding N + 50 files is trimmed to N.
		return result.Distinct(StringComparer.OrdinalIgnoreCase).Take(FileTypePolicy.MaxBatchFiles);
	}

	private async Task RemoveSelectedAsync()
	{
		if (busy)
			return;
		// Each check below returns before busy is set, so a missing file, category or folder only
		// shows a message.
		List<SensitiveFileItem> selected = items.Where(item => item.Selected).ToList();
		if (selected.Count == 0)
		{
			MessageBox.Show("请选择文件。", "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		SensitiveInfoCategory categories = SelectedCategories();
		if (categories == SensitiveInfoCategory.None)
		{
			MessageBox.Show("请选择要去除的信息。", "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		string outputDirectory = output?.Value ?? string.Empty;
		if (string.IsNullOrWhiteSpace(outputDirectory))
		{
			MessageBox.Show("请选择清理副本的保存位置。", "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}

		SetBusy(true);
		SensitiveRemovalResult? result = null;
		try
		{
			// Removal runs off the UI thread, on the checked items, with the category snapshot
			// taken above.
			result = await Task.Run(() => SensitiveInfoService.Remove(selected, categories, outputDirectory));
		}
		catch (Exception exception)
		{
			// This message is modal and appears before the finally block runs, so busy is still
			// set while it shows.
			MessageBox.Show(exception.Message, "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Error);
			return;
		}
		finally
		{
			SetBusy(false);
			RebuildWorkspace();
		}

		// Reached only when Remove returned without throwing.
		if (result is null)
			return;
		// On partial failure, only the first six error lines are listed under the counts.
		if (result.Errors.Count == 0)
			MessageBox.Show($"已生成 {result.SuccessCount} 个清理副本，原文件未修改。", "小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
		else
			MessageBox.Show($"已处理 {result.SuccessCount} 个文件，{result.Errors.Count} 个失败。\r\n\r\n{string.Join("\r\n", result.Errors.Take(6))}",
				"小L工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		// The folder is opened only when at least one copy was written and the setting asks for
		// it.
		if (result.OutputFiles.Count > 0 && settings.OpenFolderAfterCompletion)
			OpenFolder(outputDirectory);
	}

	private static void OpenFolder(string path)
	{
		try
		{
			// The path is quoted for explorer's command line; any launch failure is ignored.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
			{
				FileName = "explorer.exe",
				Arguments = MediaJobFactory.Quote(path),
				UseShellExecute = true
			});
		}
		catch
		{
		}
	}

	private SensitiveInfoCategory SelectedCategories()
	{
		return selectedCategories;
	}

	private void RefreshFileList()
	{
		// Skips when the file card is not built, as with an empty items list.
		if (fileList is null || fileList.IsDisposed)
			return;
		// Each row's Tag holds its SensitiveFileItem, which the list handlers cast back to find
		// the item.
		fileList.SetItems(items.Select(item => new ResourceCardItem
		{
			Tag = item,
			Title = item.FileName,
			Detail = string.IsNullOrWhiteSpace(item.Error) ? string.Empty : item.Error,
			Icon = "\uE8A5",
			Selected = item.Selected,
			ShowCheckBox = true,
			CanRemove = true,
			HasError = !string.IsNullOrWhiteSpace(item.Error)
		}));
		fileList.Height = fileList.PreferredViewportHeight(1, 5);
		// The active item is checked by reference, since it may have been removed or replaced;
		// otherwise the first item is used.
		if (activeItem is null || !items.Any(item => ReferenceEquals(item, activeItem)))
			activeItem = items.FirstOrDefault();
		fileList.SetActiveTag(activeItem);
		UpdateSummary();
	}

	private void UpdateSummary()
	{
		if (summary is not null)
			summary.Text = $"已选 {items.Count(item => item.Selected)} / {items.Count} 项";
		if (removeButton is not null)
			removeButton.Enabled = !busy && items.Any(item => item.Selected) && selectedCategories != SensitiveInfoCategory.None;
	}

	private void RefreshDetails()
	{
		if (detailsBody is null || detailsBody.IsDisposed)
			return;
		UiLayout.ResetRows(detailsBody);
		// Without an active item, the first file is described; with no files, a single placeholder
		// row is shown.
		SensitiveFileItem? item = activeItem ?? items.FirstOrDefault();
		if (item is null)
		{
			AddDetailRow("文件", "未选择文件");
			return;
		}
		AddDetailRow("文件", item.FileName);
		// At most 18 entries with non-blank values are listed; entries tied to a category are
		// drawn in the stronger text color.
		foreach (var entry in item.Entries.Where(entry => !string.IsNullOrWhiteSpace(entry.Value)).Take(18))
			AddDetailRow(entry.Name, entry.Value, entry.Category != SensitiveInfoCategory.None);
		if (!string.IsNullOrWhiteSpace(item.Error))
			AddDetailRow("问题", item.Error, true);
		// The row count changes the card height, so the page and scroll height are recomputed.
		LayoutPage();
	}

	private void AddDetailRow(string name, string value, bool highlighted = false)
	{
		// Each call appends one row at the current RowCount, with a fixed height of 40 logical
		// pixels scaled to the DPI.
		int row = detailsBody!.RowCount;
		detailsBody.RowCount = row + 1;
		detailsBody.RowStyles.Add(new RowStyle(SizeType.Absolute, UiLayout.Scale(this, 40)));
		// Every row after the first gets a 1 px top margin, which shows as a thin gap between the
		// muted bands.
		Padding rowMargin = row == 0 ? Padding.Empty : new Padding(0, 1, 0, 0);
		detailsBody.Controls.Add(new Label
		{
			Text = name,
			AutoSize = false,
			Dock = DockStyle.Fill,
			Font = Theme.UiFont(8.6f, FontStyle.Bold),
			ForeColor = Theme.TextSecondary,
			BackColor = Theme.SurfaceMuted,
			TextAlign = ContentAlignment.MiddleLeft,
			Padding = new Padding(10, 0, 8, 0),
			Margin = rowMargin
		}, 0, row);
		detailsBody.Controls.Add(new Label
		{
			Text = value,
			AutoSize = false,
			AutoEllipsis = true,
			Dock = DockStyle.Fill,
			Font = Theme.UiFont(8.6f, FontStyle.Regular),
			ForeColor = highlighted ? Theme.Text : Theme.TextSecondary,
			BackColor = Theme.SurfaceMuted,
			TextAlign = ContentAlignment.MiddleLeft,
			Padding = new Padding(10, 0, 10, 0),
			Margin = rowMargin
		}, 1, row);
	}

	private void SetBusy(bool value)
	{
		busy = value;
		// Existing controls are disabled here; controls created by a later rebuild read busy
		// themselves.
		Cursor = value ? Cursors.WaitCursor : Cursors.Default;
		if (dropZone is not null)
			dropZone.Enabled = !value;
		if (fileList is not null)
			fileList.Enabled = !value;
		if (removeButton is not null)
		{
			// Same enable rule as UpdateSummary, so the button state does not depend on which one
			// ran last.
			removeButton.Enabled = !value && items.Any(item => item.Selected) && selectedCategories != SensitiveInfoCategory.None;
			removeButton.Text = value ? "正在处理" : "去除已选信息";
		}
	}

	private void LayoutPage()
	{
		// The page is centered first so its width is known. The workspace is fitted before the
		// page that contains it, and the scroll height comes from the fitted bottom plus a top
		// margin.
		UiLayout.LayoutCenteredPage(scroll, page, Theme.WorkspaceMaxWidth, Theme.PageTop, Theme.PageGutter);
		UiLayout.FitVerticalTable(workspace, page.Width);
		UiLayout.FitVerticalTable(page, page.Width);
		scroll.SetContentHeight(page.Bottom + UiLayout.Scale(scroll, Theme.PageTop));
	}

	/// <summary>
	/// A single full-width column that grows with the rows added through UiLayout.AddRow.
	/// </summary>
	private static TableLayoutPanel NewStack(Color? background = null)
	{
		return new BufferedTableLayoutPanel
		{
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			ColumnCount = 1,
			RowCount = 0,
			Dock = DockStyle.Top,
			BackColor = background ?? Theme.Window,
			Margin = Padding.Empty,
			Padding = Padding.Empty,
			ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) }
		};
	}
}
