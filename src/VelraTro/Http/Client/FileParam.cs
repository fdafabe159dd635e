#nullable disable
using VelraTro.Core;
using System;
using System.Net.Mime;

namespace VelraTro.Http.Client
{
    public class FileParam
    {
        public FileParam()
        {
        }

        /// <summary>
        /// Content must not be null when either the file name or the content type is blank, since
        /// its file info is read.
        /// </summary>
        public FileParam(string name, object content, string contentType = "", string fileName = "", string prefix = "")
        {
            Name = name;
            Content = content;

            // Both values are taken as given only when both are non-blank; otherwise the name and
            // type come from the content, so a lone file name is dropped.
            if (!string.IsNullOrWhiteSpace(fileName) && !string.IsNullOrWhiteSpace(contentType))
            {
                ContentType = contentType;
                FileName = fileName;
            }
            else
            {
                (string fName, string cType) = content.GetFileInfo(prefix);
                FileName = fName;
                ContentType = cType;

                // A caller's content type replaces the detected one only when detection gave
                // nothing or the generic octet-stream type.
                if (!string.IsNullOrWhiteSpace(contentType))
                {
                    if (string.IsNullOrWhiteSpace(ContentType) ||
                        string.Equals(ContentType, MediaTypeNames.Application.Octet, StringComparison.OrdinalIgnoreCase))
                    {
                        ContentType = contentType;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the request field name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the file content, e.g: byte[] or file path or URL path or IFormFile.
        /// </summary>
        public object Content { get; set; }

        /// <summary>
        /// Gets or sets the file content-type.
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        public string FileName { get; set; }
    }
}
