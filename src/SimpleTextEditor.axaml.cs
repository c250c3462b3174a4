/*
 * An editor panel for one text file. LoadFile stores the path and title, then LoadContent fills
 * the text box from disk, putting a built-in template in its place when the file is missing or
 * blank and its name ends in one of two known file names. Saving writes the box back to that path
 * and creates the folder if needed; on macOS it first copies the same text into a fixed system
 * support folder. Search moves the text box selection to the next or previous case-insensitive
 * match, wrapping at the ends, and rebuilds an overlay that repeats the content with matches on a
 * yellow background. Toasts go through the hosting main window, and the back button only raises
 * CloseRequested.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SukiUI.Controls;
using SukiUI.Toasts;
using MsBox.Avalonia;
using Avalonia.Controls.Presenters;

namespace S302_CSHARP;

public partial class SimpleTextEditor : UserControl
{
    /// <summary>
    /// Path of the file being edited, set only by LoadFile and null until then; saving does nothing
    /// while it is null or empty.
    /// </summary>
    private string? _currentFilePath;
    
    // 默认的 Hosts 内容模板
    private const string DefaultDnsHostsContent = "# (DNS模式和代理模式)\r\n# 由于实现方式不同\r\n# Windows支持任意域名指定hosts(包括不存在的)\r\n# Linux/MacOS仅支持存在的域名指定hosts(即DNS服务器会应答)\r\n#\r\n# DNS 自定义Hosts规则文件\r\n# 每行一条规则，支持以下格式：\r\n#\r\n# 格式1: IP地址 域名\r\n# 例如: 1.2.3.4 example.com\r\n#\r\n# 格式2: 仅域名 (使用设置内本地监听IP作为目标地址)\r\n# 例如: example.com\r\n#\r\n# 支持通配符:\r\n# 例如: 1.2.3.4 *.example.com\r\n# 例如: 1.2.3.4 example.com\r\n#\r\n# 注释: 以 # 开头的行会被忽略\r\n#\r\n# 示例规则 (请根据需要修改或删除):\r\n# 127.0.0.1 test.example.com\r\n# 192.168.1.100 *.mydomain.com\r\n# custom.domain.org\r\n";

    // 默认的 Blacklist 内容模板
    private const string DefaultDnsBlacklistContent = "# CDN重定向域名黑名单\r\n# 黑名单内的域名不会被CDN优选重定向 (DNS模式和代理模式)\r\n#\r\n# 一行一个域名，支持通配符 (*.example.com / *example.com)\r\n# 注释: 以 # 开头的行会被忽略\r\n#\r\n# 示例:\r\n# example.com\r\n# *.internal.domain.com\r\n";

    /// <summary>
    /// Raised by the back button; the control does not remove itself, so whoever listens must do
    /// the closing.
    /// </summary>
    public event EventHandler? CloseRequested;

    public SimpleTextEditor()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The path must be stored before LoadContent runs, because LoadContent reads it from the field
    /// rather than taking a parameter.
    /// </summary>
    public void LoadFile(string filePath, string title)
    {
        _currentFilePath = filePath;
        TitleText.Text = title;
        LoadContent();
        RefreshLanguageUI();
    }
    
    /// <summary>
    /// Each outcome (file with text, blank file, missing file, read error) sets the status line,
    /// and a read error leaves the previous text in the box.
    /// </summary>
    private void LoadContent()
    {
        try
        {
            if (File.Exists(_currentFilePath))
            {
                var content = File.ReadAllText(_currentFilePath);
                
                // Whitespace-only counts as empty, so a file holding just a line break shows the
                // template. The suffix test is on the whole path and ignores case, so a path
                // ending in "custom_dns_hosts.txt" also matches. A blank file whose name matches
                // neither suffix keeps its blank content.
                if (string.IsNullOrWhiteSpace(content))
                {
                     // 如果文件为空，加载默认模板
                    if (_currentFilePath!.EndsWith("dns_hosts.txt", StringComparison.OrdinalIgnoreCase))
                        content = DefaultDnsHostsContent;
                    else if (_currentFilePath!.EndsWith("dns_blacklist.txt", StringComparison.OrdinalIgnoreCase))
                        content = DefaultDnsBlacklistContent;
                    
                    StatusText.Text = "已加载 (文件为空，显示默认模板)";
                }
                else
                {
                    StatusText.Text = $"已加载: {_currentFilePath}";
                }

                ContentTextBox.Text = content;
            }
            else
            {
                // 文件不存在，加载默认模板
                string content = "";
                // Nothing is written to disk here; the template or empty text only becomes a file
                // when the user saves.
                if (_currentFilePath!.EndsWith("dns_hosts.txt", StringComparison.OrdinalIgnoreCase))
                    content = DefaultDnsHostsContent;
                else if (_currentFilePath!.EndsWith("dns_blacklist.txt", StringComparison.OrdinalIgnoreCase))
                    content = DefaultDnsBlacklistContent;
                    
                ContentTextBox.Text = content;
                StatusText.Text = "文件不存在 (显示默认模板，将在保存时创建)";
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = $"加载失败: {ex.Message}";
        }

        // 清除高亮层
        HighlightTextBlock?.Inlines?.Clear();
    }
    
    /// <summary>
    /// Labels are set in code and reapplied on every LoadFile.
    /// </summary>
    private void RefreshLanguageUI()
    {
        SaveButtonText.Text = "保存";
        RefreshButtonText.Text = "重载";
        SearchTextBox.Watermark = "搜索...";
        ToolTip.SetTip(BackButton, "返回");
    }
    
    /// <summary>
    /// Every step is inside the try, so no exception leaves this async void handler. Order matters:
    /// folder creation, then the macOS copy, then the main file. A failed copy only changes the
    /// final message, while a failed main write ends in the outer catch.
    /// </summary>
    private async void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrEmpty(_currentFilePath)) return;
            
            // 确保目录存在
            var dir = Path.GetDirectoryName(_currentFilePath);
            // GetDirectoryName gives an empty result for a bare file name, which is then written
            // relative to the working directory without creating anything.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            bool macSyncSuccess = true;
            // MacOS 特殊处理：同步更新 /var/root/Library/Application support/com.XXXX.XXXX/ 下的文件
            if (OperatingSystem.IsMacOS())
            {
                try
                {
                    // Fixed absolute folder; only the file name of the edited path is kept, so
                    // saving overwrites any same-named file there.
                    var appSupportDir = "/var/root/Library/Application Support/com.Rennodex.SteamCommunity302/";
                    // 确保目录存在
                    if (!Directory.Exists(appSupportDir))
                    {
                        Directory.CreateDirectory(appSupportDir);
                    }
                    
                    // 目标文件路径
                    var fileName = Path.GetFileName(_currentFilePath);
                    var targetPath = Path.Combine(appSupportDir, fileName);

                    // Awaited before the main write, so the main file is written after this copy
                    // has finished or failed.
                    await File.WriteAllTextAsync(targetPath, ContentTextBox.Text);
                }
                catch (Exception ex)
                {
                    macSyncSuccess = false;
                    ShowToast("警告", $"系统目录同步失败: {ex.Message}");
                }
            }
            
            await File.WriteAllTextAsync(_currentFilePath, ContentTextBox.Text);
            
            // When the copy fails, the warning toast has already been shown, so only the status
            // line changes here.
            if (macSyncSuccess)
            {
                StatusText.Text = "保存成功";
                ShowToast("成功", "文件已保存");
            }
            else
            {
                StatusText.Text = "已保存在当前程序目录 (macOS系统目录同步失败)";
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = $"保存失败: {ex.Message}";
            ShowToast("错误", $"保存失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Reloading from disk replaces any unsaved edits in the box.
    /// </summary>
    private void RefreshButton_Click(object? sender, RoutedEventArgs e)
    {
        LoadContent();
        ShowToast("已刷新", "文件内容已重新加载");
    }
    
    private void BackButton_Click(object? sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    // --- Search Functionality ---

    private void SearchTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Typing only clears the overlay when the box is emptied; a search runs only on Enter or
        // the arrow buttons.
        if (string.IsNullOrEmpty(SearchTextBox.Text))
        {
            HighlightTextBlock?.Inlines?.Clear();
            StatusText.Text = "就绪";
            return;
        }
    }

    private void SearchTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Shift+Enter searches backward. Marking the event handled stops the key being
            // processed further.
            bool forward = !e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            SearchInText(forward);
            e.Handled = true;
        }
    }

    private void SearchNextButton_Click(object? sender, RoutedEventArgs e)
    {
        SearchInText(true);
    }

    private void SearchPrevButton_Click(object? sender, RoutedEventArgs e)
    {
        SearchInText(false);
    }

    /// <summary>
    /// Starts from the current selection, so the selected match is skipped. Example: content
    /// "abcabc", search "abc", selection 0..3: the forward search starts at 3 and finds 3. With
    /// selection 3..6 the start equals the length, so the search wraps to 0 and shows a toast.
    /// </summary>
    private void SearchInText(bool forward)
    {
        var searchText = SearchTextBox.Text;
        if (string.IsNullOrEmpty(searchText))
        {
            HighlightTextBlock?.Inlines?.Clear();
            return;
        }

        var content = ContentTextBox.Text ?? "";
        int currentIndex = forward ? ContentTextBox.SelectionEnd : ContentTextBox.SelectionStart;
        int foundIndex = -1;

        if (forward)
        {
            if (currentIndex < content.Length)
            {
                foundIndex = content.IndexOf(searchText, currentIndex, StringComparison.OrdinalIgnoreCase);
            }
            if (foundIndex < 0)
            {
                foundIndex = content.IndexOf(searchText, StringComparison.OrdinalIgnoreCase);
                if (foundIndex >= 0)
                    ShowToast("搜索", "已回到文档开头");
            }
        }
        else
        {
            // LastIndexOf scans backward from the start position, so a match must end at or before
            // it. With selection 3..6 in "abcabc", the start is 2 and the match at 0 is found.
            // Math.Min keeps the start inside the string when the caret sits at the very end.
            int searchStartPos = currentIndex - 1;
            if (searchStartPos >= 0)
            {
                searchStartPos = Math.Min(searchStartPos, content.Length - 1);
                foundIndex = content.LastIndexOf(searchText, searchStartPos, StringComparison.OrdinalIgnoreCase);
            }
            if (foundIndex < 0)
            {
                foundIndex = content.LastIndexOf(searchText, StringComparison.OrdinalIgnoreCase);
                if (foundIndex >= 0)
                    ShowToast("搜索", "已回到文档末尾");
            }
        }

        // Selecting the match makes a later forward search begin after it.
        if (foundIndex >= 0)
        {
            ContentTextBox.SelectionStart = foundIndex;
            ContentTextBox.SelectionEnd = foundIndex + searchText.Length;
            
            // 更新高亮层，确保查找到的文本显示高亮
            UpdateSearchHighlights(searchText, content);
            
            // 让搜索到的结果出现在视野中央
            ScrollToLine(content, foundIndex);
            
            StatusText.Text = "找到匹配项";
        }
        else
        {
            StatusText.Text = "未找到匹配项";
            // 清除旧高亮
            HighlightTextBlock?.Inlines?.Clear();
        }
    }
    
    private void ScrollToLine(string content, int index)
    {
        try
        {
            // 计算匹配项所在的行数
            int lineNumber = 0;
            for (int i = 0; i < index; i++)
            {
                if (content[i] == '\n') lineNumber++;
            }
            
            if (EditorScrollViewer != null)
            {
                // 简单估算：如果 TextBox 内容没有包裹 (TextWrapping=NoWrap)
                // 那么 每一行的高度约为 LineHeight
                 // 注意 TextBox 是在 ScrollViewer 里面
                
                if (ContentTextBox.Bounds.Height > 0)
                {
                    // 一个粗略的近似方式：总高度/行数 = 单行高度
                    int lineCount = ContentTextBox.Text.Split('\n').Length;
                    // Split always returns at least one element, so the count is at least 1.
                    if (lineCount > 0)
                    {
                        double singleLineHeight = ContentTextBox.Bounds.Height / lineCount;
                        
                        // 定位公式：(匹配项在哪一行 * 单行高度) - (ScrollViewer高度 / 2) + (单行高度 / 2)
                        double targetY = (lineNumber * singleLineHeight) - (EditorScrollViewer.Bounds.Height / 2) + (singleLineHeight / 2);
                        
                        // 确保滚动条不为负数
                        EditorScrollViewer.Offset = new Avalonia.Vector(EditorScrollViewer.Offset.X, Math.Max(0, targetY));
                    }
                }
            }
        }
        catch { /* ignore scroll exceptions if layout isn't complete */ }
    }

    /// <summary>
    /// Every edit rebuilds the whole overlay while the search box has text.
    /// </summary>
    private void ContentTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // 编辑时重新应用高亮（如果搜索框有内容）
        if (!string.IsNullOrEmpty(SearchTextBox.Text))
        {
            var content = ContentTextBox.Text ?? "";
            UpdateSearchHighlights(SearchTextBox.Text, content);
        }
        else
        {
            HighlightTextBlock?.Inlines?.Clear();
        }
    }

    /// <summary>
    /// The overlay repeats the full content so its layout lines up with the text box. Unmatched
    /// text becomes transparent runs that only take up space, and each match becomes a bordered
    /// inline block. Matches do not overlap: "aaaa" searched for "aa" gives matches at 0 and 2.
    /// After 200 matches the loop stops and the rest of the text is one plain run.
    /// </summary>
    private void UpdateSearchHighlights(string searchText, string content)
    {
        if (HighlightTextBlock == null) return;
        HighlightTextBlock.Inlines.Clear();

        if (string.IsNullOrEmpty(searchText) || string.IsNullOrEmpty(content))
            return;

        int lastIndex = 0;
        int count = 0;
        const int maxHighlights = 200;
        
        // Define brushes
        var normalBrush = Brushes.Transparent;

        while (count < maxHighlights)
        {
            int idx = content.IndexOf(searchText, lastIndex, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) break;

            // Text before match (normal)
            if (idx > lastIndex)
            {
                // Transparent foreground keeps spacing identical without drawing a second copy of
                // the text over the editor.
                HighlightTextBlock.Inlines.Add(new Avalonia.Controls.Documents.Run 
                { 
                    Text = content.Substring(lastIndex, idx - lastIndex),
                    Foreground = normalBrush
                });
            }

            // Matched text (highlighted)
            string matchText = content.Substring(idx, searchText.Length);
            
            // Wrap highlighted text in a Border and TextBlock to enforce background
            var highlightText = new Avalonia.Controls.TextBlock
            {
                Text = matchText,
                FontFamily = ContentTextBox.FontFamily,
                FontSize = ContentTextBox.FontSize,
                LineHeight = 22,
                Padding = new Avalonia.Thickness(0),
                Margin = new Avalonia.Thickness(0),
                Foreground = Brushes.Black
            };
            // Semi-transparent yellow behind black text; the match text comes from the content, so
            // it keeps the original casing.
            var highlightBorder = new Avalonia.Controls.Border
            {
                Background = SolidColorBrush.Parse("#FFFF00"),
                Opacity = 0.6,
                Child = highlightText
            };
            // Hosting the border in an InlineUIContainer lets the background fill behind the match
            // inside the text flow.
            HighlightTextBlock.Inlines.Add(new Avalonia.Controls.Documents.InlineUIContainer(highlightBorder));
            
            lastIndex = idx + searchText.Length;
            count++;
        }

        // Rest of text
        if (lastIndex < content.Length)
        {
            // Without this trailing run the overlay would end at the last match and any text after
            // it would go unrepresented.
            HighlightTextBlock.Inlines.Add(new Avalonia.Controls.Documents.Run 
            { 
                Text = content.Substring(lastIndex),
                Foreground = normalBrush
            });
        }
    }

    /// <summary>
    /// Toasts are dropped when the control is not hosted in a MainWindow; each toast closes on
    /// click or after 3 seconds.
    /// </summary>
    private void ShowToast(string title, string message)
    {
        if (TopLevel.GetTopLevel(this) is MainWindow mainWindow)
        {
             mainWindow.ToastManager.CreateToast()
                 .WithTitle(title)
                 .WithContent(message)
                 .Dismiss().ByClicking()
                 .Dismiss().After(TimeSpan.FromSeconds(3))
                 .Queue();
        }
    }
}
