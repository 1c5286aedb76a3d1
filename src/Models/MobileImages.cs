using Microsoft.Maui.Controls;

namespace TaldeNo.Models;

/// <summary>
/// Mobile images model
/// </summary>
public class MobileImages
{

    /// <summary>
    /// Gets or sets Id
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets StopDetailId
    /// </summary>
    public int? StopDetailId { get; set; }

    /// <summary>
    /// Gets or sets ImageType
    /// </summary>
    public int? ImageType { get; set; }

    /// <summary>
    /// Gets or sets Filename
    /// </summary>
    public string Filename { get; set; }

    /// <summary>
    /// Gets or sets FileDirectory
    /// </summary>
    public string FileDirectory { get; set; }

    /// <summary>
    /// Gets or sets Status
    /// </summary>
    public int? Status { get; set; }

    /// <summary>
    /// Gets or sets NoteDriver
    /// </summary>
    public string NoteDriver { get; set; }

    /// <summary>
    /// Gets or sets NoteCsr
    /// </summary>
    public string NoteCsr { get; set; }

    /// <summary>
    /// Gets or sets RootContainer
    /// </summary>
    public string RootContainer { get; set; }

    /// <summary>
    /// Gets or sets PathName
    /// </summary>
    public string PathName { get; set; }

    /// <summary>
    /// Gets or sets ServerPathName
    /// </summary>
    public string ServerPathName { get; set; }

    /// <summary>
    /// Gets or sets ImageByte
    /// </summary>
    public byte[] ImageByte { get; set; }

    /// <summary>
    /// Gets or sets ImageBaseString
    /// </summary>
    public string ImageBaseString { get; set; }

    /// <summary>
    /// Gets or sets IsServerUpdated
    /// </summary>
    public bool? IsServerUpdated { get; set; }

    /// <summary>
    /// Gets or sets ServerUpdateStatus
    /// </summary>
    public int? ServerUpdateStatus { get; set; }

    /// <summary>
    /// DriverNumber is the only property in this model marked with ?, so only here does the
    /// nullable context warn when a null is read without a check. The other string properties are
    /// declared as non-nullable but can still hold null at runtime.
    /// </summary>
    public string? DriverNumber { get; set; }

    /// <summary>
    /// StopEventId is nullable, so an image can exist without a stop event. The int StopDetailId
    /// and the MobileStop link are stored on their own and are not kept in step by this class.
    /// </summary>
    public int? StopEventId { get; set; }

    /// <summary>
    /// Gets or sets MobileStop
    /// </summary>
    public MobileStop MobileStop { get; set; }

}

/// <summary>
/// Paperwork image source
/// </summary>
public class PaperWorkImageSource
{
    /// <summary>
    /// Gets or sets ImageSource
    /// </summary>
    public ImageSource ImageSource { get; set; }

    /// <summary>
    /// Gets or sets ImagePath
    /// </summary>
    public string ImagePath { get; set; }

    /// <summary>
    /// Gets or sets ImageStatusColor
    /// </summary>
    public string ImageStatusColor { get; set; }
}
