using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
namespace CysaLin.Services
{
    /// <summary>
    /// Reads privacy-relevant metadata from images, PDFs and Office Open XML files and writes
    /// cleaned copies; sources are never modified, only copies beside them.
    /// </summary>
    internal static class SensitiveInfoService
    {
        /// <summary>
        /// The extension list here and in SupportedExtensions must stay in step with IsImage,
        /// IsOffice and the ".pdf" checks, or a pickable file will be reported as unsupported.
        /// </summary>
        public const string SupportedFilter = "支持的文件|*.jpg;*.jpeg;*.jpe;*.jfif;*.png;*.bmp;*.tif;*.tiff;*.pdf;*.docx;*.xlsx;*.pptx";
        public static readonly string[] SupportedExtensions = { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".tif", ".tiff", ".pdf", ".docx", ".xlsx", ".pptx" };
        private sealed class FileTimes
        {
            public DateTime Creation { get; set; }
            public DateTime LastWrite { get; set; }
            public DateTime LastAccess { get; set; }
        }
        /// <summary>
        /// Tag ids are shared across categories on purpose: 33432 and 40093 to 40095 also sit in
        /// ImageContentIds, but ImageCategory checks identity first, so they resolve to Identity.
        /// </summary>
        private static readonly HashSet<int> ImageIdentityIds = new HashSet<int> { 315, 33432, 40093, 40094, 40095, 40092 };
        private static readonly HashSet<int> ImageDeviceIds = new HashSet<int> { 271, 272, 305, 42035, 42036, 42037 };
        private static readonly HashSet<int> ImageContentIds = new HashSet<int> { 270, 37510, 40091, 40090, 40093, 40094, 40095, 33432 };
        /// <summary>
        /// Checked before device, identity and content in ImageCategory, so a time id always wins
        /// over any other set it might be added to.
        /// </summary>
        private static readonly HashSet<int> ImageTimeIds = new HashSet<int> { 306, 36867, 36868, 37520, 37521, 37522 };
        /// <summary>
        /// Never throws for a read failure; the error lands in Status and Error so one bad file
        /// does not stop a batch.
        /// </summary>
        public static SensitiveFileItem Inspect(string path)
        {
            var item = new SensitiveFileItem { Path = Path.GetFullPath(path), FormatName = FormatName(path), Status = "可处理" };
            try
            {
                AddFileSystemEntries(item);
                var extension = Path.GetExtension(path).ToLowerInvariant();
                if (IsImage(extension))
                    InspectImage(item);
                else if (extension == ".pdf")
                    InspectPdf(item);
                else if (IsOffice(extension))
                    InspectOffice(item);
                else
                {
                    item.Status = "不支持";
                    item.Error = "不支持此文件格式";
                }
            }
            catch (Exception ex) { item.Status = "读取失败"; item.Error = ex.Message; }
            return item;
        }
        /// <summary>
        /// Files that are unselected, null or gone from disk are skipped silently and count neither
        /// as success nor as error.
        /// </summary>
        public static SensitiveRemovalResult Remove(IEnumerable<SensitiveFileItem> sourceItems, SensitiveInfoCategory categories, string outputDirectory, Action<int, int> progress = null)
        {
            var items = (sourceItems ?? Enumerable.Empty<SensitiveFileItem>()).Where(item => item != null && item.Selected && File.Exists(item.Path)).ToList();
            var result = new SensitiveRemovalResult();
            // Checked after filtering but before any copy, so an empty target fails the whole call
            // rather than each file.
            if (string.IsNullOrWhiteSpace(outputDirectory)) throw new ArgumentException("请选择保存位置。", nameof(outputDirectory));
            Directory.CreateDirectory(outputDirectory);
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var extension = Path.GetExtension(item.Path);
                // A missing path gets "_已清理" appended; an existing one falls back to " (2)",
                // " (3)" and so on.
                var outputPath = UniqueOutputPath(Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(item.Path) + "_已清理" + extension));
                try
                {
                    // The copy never overwrites; UniqueOutputPath chose a free name, and a race
                    // that takes it lands in Errors.
                    File.Copy(item.Path, outputPath, false);
                    // A read-only source passes that attribute to its copy, which must be rewritten.
                    File.SetAttributes(outputPath, File.GetAttributes(outputPath) & ~FileAttributes.ReadOnly);
                    RemoveOne(outputPath, categories);
                    result.SuccessCount++;
                    result.OutputFiles.Add(outputPath);
                }
                catch (Exception ex)
                {
                    // A half-cleaned copy is removed so the output folder only holds files that
                    // finished.
                    TryDelete(outputPath);
                    result.Errors.Add(item.FileName + "：" + ex.Message);
                }
                // Reported after each file, success or failure, so the count always reaches
                // items.Count.
                progress?.Invoke(i + 1, items.Count);
            }
            return result;
        }
        private static string UniqueOutputPath(string path)
        {
            if (!File.Exists(path)) return path;
            var directory = Path.GetDirectoryName(path) ?? string.Empty;
            var name = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            for (var index = 2; index < 10000; index++)
            {
                var candidate = Path.Combine(directory, name + " (" + index + ")" + extension);
                if (!File.Exists(candidate)) return candidate;
            }
            throw new IOException("无法生成可用的输出文件名。");
        }
        private static void RemoveOne(string path, SensitiveInfoCategory categories)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            // Times and attributes are captured before rewriting, because replacing the file
            // through a temporary resets them.
            var times = CaptureTimes(path);
            var attributes = File.GetAttributes(path);
            if (categories != SensitiveInfoCategory.None)
            {
                if (IsImage(extension)) RemoveImageMetadata(path, categories);
                else if (extension == ".pdf") RemovePdfMetadata(path, categories);
                else if (IsOffice(extension)) RemoveOfficeMetadata(path, categories);
            }
            try { File.SetAttributes(path, attributes); } catch { }
            // With Time selected all three stamps become the cleaning moment instead of the
            // originals, so the copy does not reveal when the source was made.
            if (categories.HasFlag(SensitiveInfoCategory.Time))
            {
                var now = DateTime.Now;
                TrySetTimes(path, now, now, now);
            }
            else
            {
                TrySetTimes(path, times.Creation, times.LastWrite, times.LastAccess);
            }
        }
        private static void InspectImage(SensitiveFileItem item)
        {
            using (var stream = new FileStream(item.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var image = Image.FromStream(stream, false, false))
            {
                item.Entries.Insert(0, Entry("尺寸", image.Width + " × " + image.Height, SensitiveInfoCategory.None));
                foreach (var property in image.PropertyItems)
                {
                    var category = ImageCategory(property.Id);
                    if (category == SensitiveInfoCategory.None) continue;
                    var value = DecodeProperty(property);
                    if (!string.IsNullOrWhiteSpace(value)) item.Entries.Add(Entry(ImagePropertyName(property.Id), value, category));
                }
            }
        }
        private static void InspectPdf(SensitiveFileItem item)
        {
            using (var document = PdfReader.Open(item.Path, PdfDocumentOpenMode.Import))
            {
                item.Entries.Insert(0, Entry("页数", document.PageCount.ToString(CultureInfo.InvariantCulture), SensitiveInfoCategory.None));
                AddIf(item, "标题", document.Info.Title, SensitiveInfoCategory.ContentProperties);
                AddIf(item, "主题", document.Info.Subject, SensitiveInfoCategory.ContentProperties);
                AddIf(item, "关键词", document.Info.Keywords, SensitiveInfoCategory.ContentProperties);
                AddIf(item, "作者", document.Info.Author, SensitiveInfoCategory.Identity);
                AddIf(item, "创建程序", document.Info.Creator, SensitiveInfoCategory.DeviceSoftware);
                AddIf(item, "生成程序", document.Info.Producer, SensitiveInfoCategory.DeviceSoftware);
                // PdfSharp yields DateTime.MinValue when a date is absent; such values are not
                // listed.
                if (document.Info.CreationDate > DateTime.MinValue) AddIf(item, "文档创建时间", FormatDate(document.Info.CreationDate), SensitiveInfoCategory.Time);
                if (document.Info.ModificationDate > DateTime.MinValue) AddIf(item, "文档修改时间", FormatDate(document.Info.ModificationDate), SensitiveInfoCategory.Time);
            }
        }
        private static void InspectOffice(SensitiveFileItem item)
        {
            using (var archive = ZipFile.OpenRead(item.Path))
            {
                var core = ReadXml(archive, "docProps/core.xml");
                if (core != null)
                {
                    var document = core.Root;
                    AddXml(item, document, "creator", "作者", SensitiveInfoCategory.Identity);
                    AddXml(item, document, "lastModifiedBy", "最后修改者", SensitiveInfoCategory.Identity);
                    AddXml(item, document, "title", "标题", SensitiveInfoCategory.ContentProperties);
                    AddXml(item, document, "subject", "主题", SensitiveInfoCategory.ContentProperties);
                    AddXml(item, document, "description", "备注", SensitiveInfoCategory.ContentProperties);
                    AddXml(item, document, "keywords", "关键词", SensitiveInfoCategory.ContentProperties);
                    AddXml(item, document, "category", "类别", SensitiveInfoCategory.ContentProperties);
                    AddXml(item, document, "created", "文档创建时间", SensitiveInfoCategory.Time);
                    AddXml(item, document, "modified", "文档修改时间", SensitiveInfoCategory.Time);
                    AddXml(item, document, "lastPrinted", "最后打印时间", SensitiveInfoCategory.Time);
                }
                var app = ReadXml(archive, "docProps/app.xml");
                if (app != null)
                {
                    var document = app.Root;
                    AddXml(item, document, "Application", "应用程序", SensitiveInfoCategory.DeviceSoftware);
                    AddXml(item, document, "AppVersion", "应用版本", SensitiveInfoCategory.DeviceSoftware);
                    AddXml(item, document, "Company", "公司", SensitiveInfoCategory.Identity);
                    AddXml(item, document, "Manager", "管理者", SensitiveInfoCategory.Identity);
                    AddXml(item, document, "Template", "模板", SensitiveInfoCategory.ContentProperties);
                }
                var custom = ReadXml(archive, "docProps/custom.xml");
                if (custom != null)
                {
                    // Each custom property is listed under its own name; its first child element
                    // holds the typed value.
                    foreach (var property in custom.Descendants().Where(element => element.Name.LocalName == "property"))
                    {
                        var name = (string)property.Attribute("name") ?? "自定义属性";
                        var value = property.Elements().FirstOrDefault()?.Value;
                        AddIf(item, name, value, SensitiveInfoCategory.ContentProperties);
                    }
                }
            }
        }
        /// <summary>
        /// Re-encodes the image, so pixels are recompressed; JPEG is saved at quality 96, not
        /// losslessly.
        /// </summary>
        private static void RemoveImageMetadata(string path, SensitiveInfoCategory categories)
        {
            var temporary = TemporaryPath(path);
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var image = Image.FromStream(stream, true, true))
                {
                    // Copied to an array because removing items while iterating the live id list
                    // would change it.
                    foreach (var id in image.PropertyIdList.ToArray())
                    {
                        var category = ImageCategory(id);
                        if (category == SensitiveInfoCategory.None || !categories.HasFlag(category)) continue;
                        // A tag that cannot be removed is left in place instead of failing the
                        // whole file.
                        try { image.RemovePropertyItem(id); } catch { }
                    }
                    SaveImage(image, temporary, Path.GetExtension(path));
                }
                ReplaceFile(temporary, path);
            }
            finally { TryDelete(temporary); }
        }
        private static void RemovePdfMetadata(string path, SensitiveInfoCategory categories)
        {
            var temporary = TemporaryPath(path);
            try
            {
                using (var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify))
                {
                    // Only the keys InspectPdf lists are removed, so anything shown in the preview
                    // for a chosen category is cleared.
                    if (categories.HasFlag(SensitiveInfoCategory.Identity)) document.Info.Elements.Remove("/Author");
                    if (categories.HasFlag(SensitiveInfoCategory.DeviceSoftware)) { document.Info.Elements.Remove("/Creator"); document.Info.Elements.Remove("/Producer"); }
                    if (categories.HasFlag(SensitiveInfoCategory.ContentProperties)) { document.Info.Elements.Remove("/Title"); document.Info.Elements.Remove("/Subject"); document.Info.Elements.Remove("/Keywords"); }
                    if (categories.HasFlag(SensitiveInfoCategory.Time)) { document.Info.Elements.Remove("/CreationDate"); document.Info.Elements.Remove("/ModDate"); }
                    document.Save(temporary);
                }
                ReplaceFile(temporary, path);
            }
            finally { TryDelete(temporary); }
        }
        private static void RemoveOfficeMetadata(string path, SensitiveInfoCategory categories)
        {
            var temporary = TemporaryPath(path);
            // Edited on a copy so an exception mid-update leaves the target intact; finally
            // deletes the copy.
            File.Copy(path, temporary, true);
            try
            {
                using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Update))
                {
                    UpdateXmlEntry(archive, "docProps/core.xml", document =>
                    {
                        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        if (categories.HasFlag(SensitiveInfoCategory.Identity)) { names.Add("creator"); names.Add("lastModifiedBy"); }
                        // contentStatus is cleared though InspectPdf and InspectOffice never list
                        // it.
                        if (categories.HasFlag(SensitiveInfoCategory.ContentProperties)) { names.Add("title"); names.Add("subject"); names.Add("description"); names.Add("keywords"); names.Add("category"); names.Add("contentStatus"); }
                        if (categories.HasFlag(SensitiveInfoCategory.Time)) { names.Add("created"); names.Add("modified"); names.Add("lastPrinted"); }
                        // Elements are emptied rather than removed, keeping the part's structure
                        // for readers that expect them.
                        ClearElements(document, names);
                    });
                    UpdateXmlEntry(archive, "docProps/app.xml", document =>
                    {
                        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        if (categories.HasFlag(SensitiveInfoCategory.Identity)) { names.Add("Company"); names.Add("Manager"); }
                        if (categories.HasFlag(SensitiveInfoCategory.DeviceSoftware)) { names.Add("Application"); names.Add("AppVersion"); }
                        if (categories.HasFlag(SensitiveInfoCategory.ContentProperties)) { names.Add("Template"); }
                        // TotalTime counts as time data here, though it is not shown on
                        // inspection.
                        if (categories.HasFlag(SensitiveInfoCategory.Time)) { names.Add("TotalTime"); }
                        ClearElements(document, names);
                    });
                    if (categories.HasFlag(SensitiveInfoCategory.ContentProperties))
                    {
                        UpdateXmlEntry(archive, "docProps/custom.xml", document =>
                        {
                            // ToList is needed because removing nodes while enumerating
                            // Descendants would break the enumeration.
                            foreach (var property in document.Descendants().Where(element => element.Name.LocalName == "property").ToList())
                                property.Remove();
                        });
                    }
                }
                ReplaceFile(temporary, path);
            }
            finally { TryDelete(temporary); }
        }
        private static void AddFileSystemEntries(SensitiveFileItem item)
        {
            var info = new FileInfo(item.Path);
            item.Entries.Add(Entry("文件类型", item.FormatName, SensitiveInfoCategory.None));
            item.Entries.Add(Entry("文件大小", FormatBytes(info.Length), SensitiveInfoCategory.None));
            item.Entries.Add(Entry("文件创建时间", FormatDate(info.CreationTime), SensitiveInfoCategory.None));
            item.Entries.Add(Entry("文件修改时间", FormatDate(info.LastWriteTime), SensitiveInfoCategory.None));
        }
        private static SensitiveInfoCategory ImageCategory(int id)
        {
            // GPS tags use ids 0 to 31, so this whole range counts as location.
            if (id >= 0x0000 && id <= 0x001F) return SensitiveInfoCategory.Location;
            if (ImageTimeIds.Contains(id)) return SensitiveInfoCategory.Time;
            if (ImageDeviceIds.Contains(id)) return SensitiveInfoCategory.DeviceSoftware;
            if (ImageIdentityIds.Contains(id)) return SensitiveInfoCategory.Identity;
            if (ImageContentIds.Contains(id)) return SensitiveInfoCategory.ContentProperties;
            return SensitiveInfoCategory.None;
        }
        private static string ImagePropertyName(int id)
        {
            switch (id)
            {
                case 0x010E: return "图片说明";
                case 0x010F: return "设备品牌";
                case 0x0110: return "设备型号";
                case 0x0131: return "处理软件";
                case 0x0132: return "修改时间";
                case 0x013B: return "作者";
                case 0x8298: return "版权";
                case 0x9003: return "拍摄时间";
                case 0x9004: return "数字化时间";
                case 0x9286: return "用户备注";
                case 0x9C9B: return "标题";
                case 0x9C9C: return "备注";
                case 0x9C9D: return "作者";
                case 0x9C9E: return "关键词";
                case 0x9C9F: return "主题";
                case 0xA433: return "镜头品牌";
                case 0xA434: return "镜头型号";
                case 0xA435: return "镜头序列号";
                // Only ids 0 to 31 reach "位置信息" among unknown ones, matching the Location range in
                // ImageCategory.
                default: return id <= 0x001F ? "位置信息" : "属性 0x" + id.ToString("X4");
            }
        }
        private static string DecodeProperty(PropertyItem property)
        {
            try
            {
                // These five tags hold UTF-16 text, so they are decoded before the generic type
                // checks.
                if (property.Id >= 0x9C9B && property.Id <= 0x9C9F) return Encoding.Unicode.GetString(property.Value).Trim('\0', ' ', '\r', '\n');
                if (property.Type == 2 || property.Type == 7) return Encoding.UTF8.GetString(property.Value).Trim('\0', ' ', '\r', '\n');
                if (property.Type == 3 && property.Value.Length >= 2) return BitConverter.ToUInt16(property.Value, 0).ToString(CultureInfo.InvariantCulture);
                if (property.Type == 4 && property.Value.Length >= 4) return BitConverter.ToUInt32(property.Value, 0).ToString(CultureInfo.InvariantCulture);
                if (property.Type == 5 && property.Value.Length >= 8)
                {
                    var numerator = BitConverter.ToUInt32(property.Value, 0);
                    var denominator = BitConverter.ToUInt32(property.Value, 4);
                    // A zero denominator shows the bare numerator, e.g. 72/0 gives "72"; 1/3 gives
                    // "0.333".
                    return denominator == 0 ? numerator.ToString(CultureInfo.InvariantCulture) : ((double)numerator / denominator).ToString("0.###", CultureInfo.InvariantCulture);
                }
                // Other types show at most the first 24 bytes as hex.
                return BitConverter.ToString(property.Value.Take(24).ToArray());
            }
            catch { return string.Empty; }
        }
        private static void AddXml(SensitiveFileItem item, XElement root, string localName, string displayName, SensitiveInfoCategory category)
        {
            if (root == null) return;
            // Matches the first element with that local name at any depth, ignoring namespace and
            // case.
            var value = root.DescendantsAndSelf().FirstOrDefault(element => string.Equals(element.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase))?.Value;
            AddIf(item, displayName, value, category);
        }
        private static XDocument ReadXml(ZipArchive archive, string name)
        {
            var entry = archive.GetEntry(name);
            if (entry == null) return null;
            using (var stream = entry.Open()) return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
        }
        private static void UpdateXmlEntry(ZipArchive archive, string name, Action<XDocument> update)
        {
            var old = archive.GetEntry(name);
            if (old == null) return;
            XDocument document;
            using (var reader = old.Open()) document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
            update(document);
            // Zip entries cannot be rewritten in place, so the old one is deleted and a fresh one
            // created under the same name.
            old.Delete();
            var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
            // UTF-8 without a byte-order mark is written.
            using (var stream = entry.Open()) using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                document.Save(writer, SaveOptions.DisableFormatting);
        }
        private static void ClearElements(XDocument document, HashSet<string> localNames)
        {
            if (document == null) return;
            if (localNames == null || localNames.Count == 0) return;
            foreach (var element in document.Descendants().Where(value => localNames.Contains(value.Name.LocalName)).ToList())
                element.Value = string.Empty;
        }
        private static void SaveImage(Image source, string path, string extension)
        {
            extension = (extension ?? string.Empty).ToLowerInvariant();
            if (extension == ".jpg" || extension == ".jpeg" || extension == ".jpe" || extension == ".jfif")
            {
                var encoder = ImageCodecInfo.GetImageEncoders().First(value => value.FormatID == ImageFormat.Jpeg.Guid);
                using (var parameters = new EncoderParameters(1))
                {
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 96L);
                    source.Save(path, encoder, parameters);
                }
            }
            else if (extension == ".bmp") source.Save(path, ImageFormat.Bmp);
            else if (extension == ".tif" || extension == ".tiff") source.Save(path, ImageFormat.Tiff);
            else source.Save(path, ImageFormat.Png);
        }
        private static void ReplaceFile(string temporary, string target)
        {
            var backup = temporary + ".bak";
            // File.Replace keeps the target's identity; where it is unsupported or fails with IO
            // errors the target is deleted and the temporary moved in.
            try { File.Replace(temporary, target, backup, true); }
            catch (PlatformNotSupportedException) { File.Delete(target); File.Move(temporary, target); }
            catch (IOException) { File.Delete(target); File.Move(temporary, target); }
            finally { TryDelete(backup); }
        }
        private static string TemporaryPath(string path)
        {
            // Leading dot plus a GUID keeps the temporary unique beside the target, on the same
            // volume, so replace and move need no cross-volume copy.
            return Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp" + Path.GetExtension(path));
        }
        private static FileTimes CaptureTimes(string path)
        {
            return new FileTimes { Creation = File.GetCreationTime(path), LastWrite = File.GetLastWriteTime(path), LastAccess = File.GetLastAccessTime(path) };
        }
        /// <summary>
        /// Each stamp is set separately so one failure does not skip the others.
        /// </summary>
        private static void TrySetTimes(string path, DateTime creation, DateTime lastWrite, DateTime lastAccess)
        {
            try { File.SetCreationTime(path, creation); } catch { }
            try { File.SetLastWriteTime(path, lastWrite); } catch { }
            try { File.SetLastAccessTime(path, lastAccess); } catch { }
        }
        private static void TryDelete(string path)
        {
            try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path); } catch { }
        }
        private static bool IsImage(string extension) { return new[] { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".tif", ".tiff" }.Contains(extension, StringComparer.OrdinalIgnoreCase); }
        private static bool IsOffice(string extension) { return extension == ".docx" || extension == ".xlsx" || extension == ".pptx"; }
        private static string FormatName(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".jpg": case ".jpe": case ".jpeg": case ".jfif": return "JPG 图片";
                case ".png": return "PNG 图片";
                case ".bmp": return "BMP 图片";
                case ".tif": case ".tiff": return "TIFF 图片";
                case ".pdf": return "PDF 文档";
                case ".docx": return "Word 文档";
                case ".xlsx": return "Excel 工作簿";
                case ".pptx": return "PowerPoint 演示文稿";
                default: return "文件";
            }
        }
        private static SensitiveInfoEntry Entry(string name, string value, SensitiveInfoCategory category) { return new SensitiveInfoEntry { Name = name, Value = value ?? string.Empty, Category = category }; }
        private static void AddIf(SensitiveFileItem item, string name, string value, SensitiveInfoCategory category)
        {
            if (!string.IsNullOrWhiteSpace(value)) item.Entries.Add(Entry(name, value.Trim(), category));
        }
        private static string FormatDate(DateTime value) { return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture); }
        internal static string FormatBytes(long bytes)
        {
            // Example: 1,572,864 bytes is 1.5 MB; 1023 bytes stays "1023 B".
            if (bytes >= 1 << 30) return (bytes / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
            if (bytes >= 1 << 20) return (bytes / 1024.0 / 1024).ToString("0.0") + " MB";
            if (bytes >= 1 << 10) return (bytes / 1024.0).ToString("0.0") + " KB";
            return bytes + " B";
        }
    }
}
