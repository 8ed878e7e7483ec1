/*
 * Holds the app's user-facing wording as constants and a few small builders, so the screens and
 * the tray share the same phrasing. The format list appears in Formats and is also spelled out
 * inside HeaderInfo, FoldersIntro and AboutIntro, so a change to the supported formats means
 * editing each of those literals. BuyButton and LicenseIntro are properties rather than constants,
 * and BuyButton reads StoreConfig.DisplayPrice on every access.
 */
namespace DaldaVik.App;

internal static class UiText
{
    // Headings and buttons that would otherwise read “Pro plan”. The license is lifetime, not a
    // subscription, and that is the one thing every screen has to say the same way.
    public const string LifetimeTitle = "Lifetime license";
    public const string BuyLifetime = "Buy lifetime license";
    public const string LifetimeDetail = "One-time payment. Unlimited conversions. No per-file fees.";

    /// <summary>
    /// Short labels kept as constants so every screen that names these areas uses the same words.
    /// </summary>
    public const string Folders = "Folders";
    public const string Output = "Output";
    public const string ClipboardAndWindows = "Clipboard & Windows";
    public const string License = "License";
    public const string About = "About";
    public const string Feedback = "Feedback";

    // One format list so the window, drop zone, and tray all describe what the app does the same way.
    public const string Formats = "WebP, AVIF, HEIC, HEIF, JFIF, TIFF, BMP and RAW (CR2, CR3, NEF, ARW, RAF)";
    /// <summary>
    /// The same list again, written out inline rather than built from Formats.
    /// </summary>
    public const string HeaderInfo = "Turn WebP, AVIF, HEIC, HEIF, JFIF, TIFF, BMP and RAW (CR2, CR3, NEF, ARW, RAF) into files you can open and upload. PNG and GIF optional.";

    /// <summary>
    /// With PNG and GIF turned on, they are inserted just before RAW ("… BMP, PNG, GIF and RAW
    /// (…)"); otherwise the Formats constant is returned unchanged.
    /// </summary>
    public static string FormatsFor(bool includePngAndGif)
    {
        return includePngAndGif
            ? "WebP, AVIF, HEIC, HEIF, JFIF, TIFF, BMP, PNG, GIF and RAW (CR2, CR3, NEF, ARW, RAF)"
            : Formats;
    }

    /// <summary>
    /// Both sentences take their list from FormatsFor, so the prompt and the empty-folder message
    /// name exactly the formats that the PNG/GIF toggle includes.
    /// </summary>
    public static string ConvertExistingQuestion(bool includePngAndGif)
    {
        return "Convert the " + FormatsFor(includePngAndGif) + " files already in the watched folders?";
    }

    public static string NothingToConvert(bool includePngAndGif)
    {
        return "No " + FormatsFor(includePngAndGif) + " files are in the watched folders.";
    }

    /// <summary>
    /// Computed on each read because the price comes from StoreConfig. The tray menu rebuilds this
    /// label whenever it opens, so a price change shows on the next open.
    /// </summary>
    public static string BuyButton => "Buy lifetime license – " + StoreConfig.DisplayPrice;

    /// <summary>
    /// Repeats the list from Formats in its own text; the PNG and GIF sentence refers to the
    /// ConvertPngGif option under Output.
    /// </summary>
    public const string FoldersIntro =
        "New WebP, AVIF, HEIC, HEIF, JFIF, TIFF, BMP and RAW (CR2, CR3, NEF, ARW, RAF) files in these folders are converted when the " +
        "download finishes. PNG and GIF too if you turn that on under Output.";
    public const string WatchDownloads = "Watch the Downloads folder";
    public const string AlsoWatch = "Also watch";
    public const string AddFolder = "Add folder";
    public const string Remove = "Remove";
    public const string ConvertExisting = "Convert files already here";

    public const string OutputFormat = "Output format";
    /// <summary>
    /// This is plain text, and nothing in this class enforces these rules, so it has to match how
    /// conversion actually behaves.
    /// </summary>
    public const string OutputIntro = "JPG is smaller. PNG is used when the picture has transparency. Animated WebP is saved as a GIF.";
    public const string ConvertPngGif = "Also convert PNG and GIF (transparency becomes white, GIFs keep the first frame)";
    public const string JpegQuality = "JPG quality";
    public const string KeepGif = "Keep a GIF when the original is animated";
    public const string DeleteOriginal = "Delete the original after a successful conversion";
    public const string PreviewRaw = "Preview RAW files before converting";
    public const string DestinationLabel = "Save converted files to";
    public const string DestinationEmpty = "Next to the original file";
    public const string BrowseDestination = "Choose folder";
    public const string ClearDestination = "Clear";
    public const string UseSubfolder = "Put converted files in an AllToJPG-Converted subfolder";
    public const string SaveLocation = "Save location";
    public const string SaveToSubfolder = "Save to subfolder";
    /// <summary>
    /// The example shows the size suffix after a hyphen; keep it in step with the actual file
    /// naming.
    /// </summary>
    public const string AddSizeToFileName = "Add size to file name (e.g. photo-1920.jpg)";

    public const string SendFeedback = "Send feedback…";
    public const string FeedbackIntro =
        "If something isn't working, or you'd like a change, write a message here. It goes to support and we read every one.";
    public const string FeedbackMessage = "Your message";
    public const string FeedbackEmail = "Your email (optional, if you'd like a reply)";
    public const string FeedbackIncludeInfo = "Include app version and Windows info";
    public const string FeedbackSend = "Send";
    public const string FeedbackCopy = "Copy message";
    public const string FeedbackMailto = "Open in email app";

    public const string DropHint = "Drop files or folders here to convert them.";
    public const string OutputFolders = "JPG, PNG, and GIF go to the folder above. The original stays put unless you turn on delete.";
    public const string ClipboardIntro = "Turn a copied WebP, AVIF, or HEIC into a picture that pastes anywhere. Copied files stay on the clipboard.";
    public const string ClipOff = "Leave the clipboard alone";
    public const string ClipAsk = "Ask me";
    public const string ClipAuto = "Convert automatically";

    public const string WindowsIntro = "Both options are per-user. AllToJPG does not ask for administrator rights.";
    public const string FixJfif = "Keep Windows saving JPEGs as .jpg instead of .jfif";
    /// <summary>
    /// Matches the tray's 15-minute timer, which calls MaintainJfifFix.
    /// </summary>
    public const string FixJfifNote = "Re-applied if Windows changes the MIME mapping back. Turning this off stops the keeper. It does not restore .jfif.";
    public const string StartWithWindows = "Start AllToJPG when Windows starts";
    public const string Notify = "Show a notification after each conversion";

    /// <summary>
    /// A property returning fixed text. The 7 days and 50 conversions are not read from any value
    /// here, so they must be edited by hand if the trial terms change.
    /// </summary>
    public static string LicenseIntro => "7 days or 50 conversions, then a lifetime license. The price is set in the store.";
    public const string EnterKey = "Enter license key";
    public const string RemoveLicense = "Remove from this PC";

    public const string StorePlaceholder =
        "Store ids are still placeholders in StoreConfig. Set the checkout URL and product id before you sell this build.";

    /// <summary>
    /// Another copy of the format list, with PNG and GIF as an add-on, matching FormatsFor(true).
    /// </summary>
    public const string AboutIntro =
        "AllToJPG converts WebP, AVIF, HEIC, HEIF, JFIF, TIFF, BMP and RAW (CR2, CR3, NEF, ARW, RAF) into files you can open and upload, " +
        "plus PNG and GIF if you turn that on. Conversion stays on this PC.";
    public const string TalvevanLine = "More of our apps at talvevan.app — check it out";
    public const string OpenLog = "Open log";

    // Bundled code keeps its own terms of use. Listing them is what the licences ask for, and it is
    // the only way a reader can find a source offer without trawling installed files.
    public const string Notices =
        "Image decoding uses Magick.NET and ImageMagick. LibRaw is included under CDDL-1.0. Those licenses sit next to AllToJPG.exe.";
    public const string OpenNotices = "Open third-party notices";
    public const string OpenLibRaw = "Open LibRaw CDDL-1.0";

    /// <summary>
    /// Generic button and status words shared across screens.
    /// </summary>
    public const string Save = "Save";
    public const string Close = "Close";
    public const string Saved = "Saved.";
}
