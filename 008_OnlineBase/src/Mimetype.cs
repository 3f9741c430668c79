/*
 * Maps a file path's extension to a MIME type using a table keyed by MIME type, whose values are
 * semicolon-separated extension lists. The extension is lower-cased and matched exactly against
 * each list entry. The first MIME type containing it wins. Anything unmatched, including a path
 * with no extension, yields application/octet-stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace OnlineBase
{
    public class Mimetype
    {
        public static string Get(string filePath)
        {
            // Path.GetExtension keeps the leading dot, so "Report.PDF" gives ".pdf" after ToLower.
            // A null path makes GetExtension return null, and ToLower then throws.
            string ext = Path.GetExtension(filePath).ToLower();
            // Keys are MIME types, so a type with several extensions lists them in one string
            // joined by ';'. For example, image/jpeg covers .jpe, .jpeg and .jpg.
            Dictionary<string, string> mimetype = new Dictionary<string, string>
                {
                    { "application/mac-binhex40", ".hqx" },
                    { "application/msword", ".doc" },
                    { "application/vnd.openxmlformats-officedocument.wordprocessingml.document", ".docx" },
                    { "application/pdf", ".pdf" },
                    { "application/postscript", ".ai" + ";" + ".eps" + ";" + ".ps" },
                    { "application/rtf", ".rtf" },
                    { "application/vnd.ms-excel", ".xla" + ";" + ".xlc" + ";" + ".xlm" + ";" + ".xls" + ";" + ".xlt" + ";" + ".xlw" },
                    { "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ".xlsx" },
                    { "application/vnd.ms-outlook", ".msg" },
                    { "application/vnd.ms-powerpoint", ".pot" + ";" + ".pps" + ";" + ".ppt" },
                    { "application/vnd.openxmlformats-officedocument.presentationml.presentation", ".pptx" },
                    { "application/vnd.ms-works", ".wcm" + ";" + ".wdb" + ";" + ".wks" + ";" + ".wps" },
                    { "application/x-compress", ".z" },
                    { "application/x-compressed", ".tgz" },
                    { "application/x-gzip", ".gz" },
                    { "application/x-msaccess", ".mdb" },
                    { "application/x-msmetafile", ".wmf" },
                    { "application/x-mspublisher", ".pub" },
                    { "application/x-msschedule", ".scd" },
                    { "application/x-msterminal", ".trm" },
                    { "application/x-mswrite", ".wri" },
                    { "application/x-tar", ".tar" },
                    { "application/zip", ".zip" },
                    { "audio/basic", ".au" + ";" + ".snd" },
                    { "audio/mid", ".mid" + ";" + ".rmi" },
                    { "audio/mpeg", ".mp3" },
                    { "audio/x-aiff", ".aif" + ";" + ".aifc" + ";" + ".aiff" },
                    { "audio/x-pn-realaudio", ".ra" + ";" + ".ram" },
                    { "audio/x-wav", ".wav" },
                    { "image/bmp", ".bmp" },
                    { "image/gif", ".gif" },
                    { "image/jpeg", ".jpe" + ";" + ".jpeg" + ";" + ".jpg" },
                    { "image/pipeg", ".jfif" },
                    { "image/tiff", ".tif" + ";" + ".tiff" },
                    { "text/plain", ".txt" + ";" + ".html" + ";" + ".htm" },
                    { "text/richtext", ".rtx" },
                    { "text/tab-separated-values", ".tsv" },
                    { "video/mpeg", ".mp2" + ";" + ".mpa" + ";" + ".mpe" + ";" + ".mpeg" + ";" + ".mpg" + ";" + ".mpv2" },
                    { "video/quicktime", ".mov" + ";" + ".qt" },
                    { "video/x-la-asf", ".lsf" + ";" + ".lsx" + ";" + ".asf" + ";" + ".asr" + ";" + ".asx" + ";" },
                    { "video/x-msvideo", ".avi" }
                };
            // The ext != "" guard keeps an extensionless path from matching the empty piece
            // produced by the trailing ';' in the video/x-la-asf list. "page.html" resolves to
            // text/plain because .html is listed there.
            var result = mimetype.Where(k => ext != "" && k.Value.Split(';').Contains(ext)).FirstOrDefault();

            // When nothing matched, FirstOrDefault on key/value pairs returns a default pair with
            // a null Key, which selects the fallback.
            if (result.Key == null) return "application/octet-stream";
            else
                return result.Key;
        }
    }
}
