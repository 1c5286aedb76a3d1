/*
 * An image attached to a driver message, with driver and user notes, its storage location as root
 * container, directory and filename, local and server paths, and its content as bytes or a base64
 * string.
 */
using System;

namespace TaldeNo.Models;

public partial class DriverMessageImages
{
      public int Id { get; set; }

      public int DriverMessageDetailId { get; set; }

      public int? UserDetailId { get; set; }

      public string Filename { get; set; }

      public string FileDirectory { get; set; }

      public string RootContainer { get; set; }

      public string NoteFromDriver { get; set; }

      public string NoteFromUser { get; set; }
      public string DriverNumber { get; set; }
      public string PathName { get; set; }
      /// <summary>
      /// ImageByte and ImageBaseString are separate properties and nothing here keeps them in step;
      /// each holds whatever the caller assigns.
      /// </summary>
      public Byte[] ImageByte { get; set; }
      public string ImageBaseString { get; set; }

      public string ServerPathName { get; set; }
      public DateTime CreatedAt { get; set; }

      public virtual DriverMessageDetail DriverMessageDetail { get; set; } = null!;
}
