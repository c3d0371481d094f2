// Stand-in for the vendor's server: file download (with Range, so FileDownloader can resume) and
// the "GaltariaLocal" multipart upload of HWFileUploader4GaltariaCloud.
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace HWServer
{
    public partial class HWRestServer
    {
        /// <summary>
        /// 数据目录中的文件，支持 Range: bytes=a-b / bytes=a-
        /// </summary>
        [HWResource("GET", "files/{*relPath}", Plain = true)]
        private object DownloadFile(HWServerRequest request)
        {
            HttpListenerResponse response = request.Context.Response;
            request.Handled = true;
            string path = DataPath(request.Params["relPath"]);
            if (path == null || !File.Exists(path))
            {
                response.StatusCode = 404;
                response.Close();
                return null;
            }
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long length = file.Length, start = 0, end = length - 1;
                string range = request.Header("Range");
                response.AddHeader("Accept-Ranges", "bytes");
                if (!string.IsNullOrEmpty(range))
                {
                    string[] bounds = range.Trim().Replace("bytes=", "").Split('-');
                    if (!long.TryParse(bounds[0], out start) || start >= length
                        || (bounds.Length > 1 && bounds[1].Length > 0 && (!long.TryParse(bounds[1], out end) || end < start)))
                    {
                        response.StatusCode = 416;
                        response.AddHeader("Content-Range", "bytes */" + length);
                        response.Close();
                        return null;
                    }
                    end = Math.Min(end, length - 1);
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + length);
                }
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = end - start + 1;
                file.Seek(start, SeekOrigin.Begin);
                byte[] buffer = new byte[65536];
                long left = end - start + 1;
                while (left > 0)
                {
                    int read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    response.OutputStream.Write(buffer, 0, read);
                    left -= read;
                }
            }
            response.Close();
            return null;
        }

        /// <summary>
        /// multipart/form-data 上传，存为 数据目录/relPath（relPath 为空或以/结尾时补上表单里的文件名），
        /// 回 HWFileUploadResult，hash 为所存字节的MD5（小写十六进制）
        /// </summary>
        [HWResource("POST", "files/{*relPath}", Plain = true)]
        private object UploadFile(HWServerRequest request)
        {
            HttpListenerRequest httpRequest = request.Context.Request;
            string contentType = httpRequest.ContentType ?? "";
            int boundaryAt = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (boundaryAt < 0)
            {
                return UploadFailed(request, "请求不是multipart/form-data");
            }
            byte[] body;
            using (var memory = new MemoryStream())
            {
                httpRequest.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            byte[] boundary = Encoding.ASCII.GetBytes("--" + contentType.Substring(boundaryAt + 9).Trim('"', ' '));
            int partStart = IndexOf(body, boundary, 0);
            int headerEnd = partStart < 0 ? -1 : IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), partStart);
            int partEnd = headerEnd < 0 ? -1 : IndexOf(body, Encoding.ASCII.GetBytes("\r\n" + Encoding.ASCII.GetString(boundary)), headerEnd);
            if (partEnd < 0)
            {
                return UploadFailed(request, "请求中没有文件");
            }
            string partHeaders = Encoding.UTF8.GetString(body, partStart, headerEnd - partStart);
            int nameAt = partHeaders.IndexOf("filename=\"", StringComparison.OrdinalIgnoreCase);
            string fileName = nameAt < 0 ? "" : partHeaders.Substring(nameAt + 10, partHeaders.IndexOf('"', nameAt + 10) - nameAt - 10);

            string relPath = request.Params["relPath"];
            if (relPath.Length == 0 || relPath.EndsWith("/"))
            {
                relPath += Path.GetFileName(fileName);
            }
            string path = DataPath(relPath);
            if (path == null || Path.GetFileName(path).Length == 0)
            {
                return UploadFailed(request, "无效的存储路径【" + relPath + "】");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            int dataStart = headerEnd + 4;
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                file.Write(body, dataStart, partEnd - dataStart);
            }
            string hash = HWServerSecurity.Md5Hex(File.ReadAllBytes(path));
            return new { success = true, message = "已保存【" + relPath + "】", hash = hash };
        }

        private object UploadFailed(HWServerRequest request, string message)
        {
            request.Handled = true;
            HttpListenerResponse response = request.Context.Response;
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { success = false, message = message, hash = (string)null }));
            response.StatusCode = 400;
            response.ContentType = "application/json;charset=UTF-8";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
            return null;
        }

        /// <summary>
        /// 数据目录下的完整路径；越出数据目录的返回null
        /// </summary>
        private string DataPath(string relPath)
        {
            string root = Path.GetFullPath(Options.DataFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(root, relPath.Replace('\\', '/').TrimStart('/')));
            return path.StartsWith(root) ? path : null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
