/*
 * Splits a file into chunks and builds one request per chunk. Pack reads 3000-byte chunks and
 * formats each as a command A18 text frame passed to Common.AddStxAndLrc; PackJson reads
 * PackageSize-byte chunks and serializes each as a ResourceFileData through its PackJson method.
 * Both use ReadFileToArray, Base64-encode every chunk, flag the last chunk 0 and the others 1, and
 * return null when reading or encoding fails. PackFrame separately wraps an object and a command
 * name in a JSON request with version 1.65.
 */
using System;
using System.Collections.Generic;
using System.IO;
using POSLinkAdmin;
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage {
    internal class UpdateResourceFilePacker {
        /// <summary>
        /// Chunk size in bytes, used only by the instance method PackJson; the static Pack uses a
        /// fixed 3000.
        /// </summary>
        internal int PackageSize = 45000;

        /// <summary>
        /// pack buffer
        /// </summary>
        /// <param name="updateResourceFileReq"></param>
        /// <returns></returns>
        internal static List<byte[]> Pack(UpdateResourceFileRequest updateResourceFileReq) {
            List<byte[]> PackList = new List<byte[]>();//need pack
            // Any nonzero code from ReadFileToArray means the file could not be read, and Pack
            // returns null.
            int res = ReadFileToArray(out PackList, 3000, updateResourceFileReq.FileUrl);
            List<byte[]> resultList = new List<byte[]>();
            if (res != 0) {
                return null;
            }
            for (int i = 0; i < PackList.Count; i++) {
                String encodedFileData = "";
                try {
                    encodedFileData = System.Convert.ToBase64String(PackList[i]);
                }
                catch (ArgumentNullException) {
                    return null;
                }
                string dataStr = "";
                dataStr += "\u0002";
                dataStr += "A18";
                dataStr += "\u001C";
                dataStr += "1.65";
                dataStr += "\u001C";
                // Every chunk but the last is exactly 3000 bytes, so chunk i starts at byte 3000 *
                // i, for example 6000 for i = 2.
                dataStr += (3000 * i).ToString();
                dataStr += "\u001C";
                dataStr += encodedFileData;
                dataStr += "\u001C";
                string endFlag = "";
                // Flag 0 marks the final frame and 1 means more follow; a one-chunk file sends a
                // single frame flagged 0, and an empty file yields no chunks and an empty list.
                if (i == (PackList.Count - 1)) {
                    endFlag = "0";
                }
                else {
                    endFlag = "1";
                }
                dataStr += endFlag;
                dataStr += "\u001C";
                dataStr += Common.ParseFileTypeToString(updateResourceFileReq.FileType);
                dataStr += "\u001C";
                dataStr += Common.ParseTargetDeviceToString(updateResourceFileReq.TargetDevice);
                dataStr += "\u0003";
                resultList.Add(Common.AddStxAndLrc(dataStr));
            }
            return resultList;
        }

        /// <summary>
        /// Unlike Pack, this needs an instance for PackageSize and returns null, not an empty list,
        /// for an empty file, since zero chunks fail the check below.
        /// </summary>
        internal List<byte[]> PackJson(UpdateResourceFileRequest updateResourceFileReq) {
            int n;
            List<byte[]> PackList;//pack the file content
            n = ReadFileToArray(out PackList, PackageSize, updateResourceFileReq.FileUrl);
            List<byte[]> resultList = new List<byte[]>();
            if (n != 0) {
                return null;
            }
            if (PackList == null) {
                return null;
            }
            ResourceFileData[] dataList=null;
            if(PackList.Count>0)
                dataList = new ResourceFileData[PackList.Count];
            else {
                return null;
            }           
            int m = PackList.Count;
            List<string> encodeList=new List<string>();
            // Every chunk is encoded before any JSON is built, so a failure returns null with no
            // partial list.
            for (int i = 0; i < m; i++) {
                try {
                    encodeList.Add(System.Convert.ToBase64String(PackList[i]));
                }
                catch (ArgumentNullException) {
                    return null;
                }
            }

            int Offset = 0;
            
            for (int i = 0; i < m; i++) {
                dataList[i] = new ResourceFileData();
                if (i < m - 1) {
                    dataList[i].Flag = "1";
                }
                else {
                    dataList[i].Flag = "0";
                }
                dataList[i].Data = encodeList[i];
                dataList[i].PackageType = Common.ParseFileTypeToString(updateResourceFileReq.FileType);
                dataList[i].Offset = Offset.ToString();
                dataList[i].TargetDevice = Common.ParseTargetDeviceToString(updateResourceFileReq.TargetDevice);
                // Offset grows by each chunk's real length; with 45000-byte chunks the third chunk
                // gets offset 90000.
                Offset += PackList[i].Length;
                resultList.Add(dataList[i].PackJson());
            }
           return resultList;
           
        }
        /// <summary>
        /// Builds a one-command JSON request: the command name and property object go into a
        /// JsonRequestModule inside a JsonRequestMainModule with version 1.65, serialized by Pack
        /// with the known types from Tool.
        /// </summary>
        internal static byte[] PackFrame(object property, string command) {
            JsonRequestModule jsonRequestModule = new JsonRequestModule();
            jsonRequestModule.command = command;
            jsonRequestModule.properties = property;
            JsonRequestMainModule jsonRequestMainModule = new JsonRequestMainModule();
            jsonRequestMainModule.version = "1.65";
            jsonRequestMainModule.request = new List<JsonRequestModule>();
            jsonRequestMainModule.request.Add(jsonRequestModule);
            Tool tool = new Tool();
            return jsonRequestMainModule.Pack(tool.KnowTypeList);
        }
        /// <summary>
        /// Reads the file into consecutive packageLen-byte chunks, the last holding the remainder,
        /// and returns 0 or a negative failure code; packs is assigned first, so callers always
        /// receive a list, possibly partly filled when an exception stops the read.
        /// </summary>
        internal static int ReadFileToArray(out List<byte[]> packs, int packageLen, string fileUrl) {
            packs = new List<byte[]>();
            int packCount = 0;
            try {
                FileStream fileStream = new FileStream(fileUrl, FileMode.Open, FileAccess.Read);
                // The chunk count rounds up: a 7000-byte file with packageLen 3000 gives 7000 /
                // 3000 = 2 plus a remainder, so 3 chunks.
                if ((fileStream.Length % packageLen) == 0) {
                    packCount = (int)fileStream.Length / packageLen;
                }
                else {
                    packCount = (int)fileStream.Length / packageLen + 1;
                }

                for (int i = 0; i < packCount; i++) {
                    int a = packageLen;
                    // The last chunk takes what remains, 7000 - 3000 * 2 = 1000 bytes in that
                    // example, or a full packageLen when the length divides evenly.
                    if (i == packCount - 1) {
                        a = (int)(fileStream.Length - (packageLen * i));
                    }
                    byte[] content = new byte[a];
                    Array.Clear(content, 0, a);
                    long temp = 0;
                    temp = fileStream.Read(content, 0, a);
                    byte[] subPack = new byte[a];
                    Array.Clear(subPack, 0, subPack.Length);
                    Array.Copy(content, 0, subPack, 0, temp);
                    subPack = content;
                    packs.Add(subPack);
                }
                fileStream.Close();
            }
            catch (ArgumentException) {
                // Failure codes: -2 for an invalid path argument, including a null fileUrl since
                // ArgumentNullException derives from ArgumentException, -3 unsupported path
                // format, -4 missing file, -5 missing directory, -6 path too long, -1 any other
                // exception.
                return -2;
            }
            catch (NotSupportedException) {
                return -3;
            }
            catch (FileNotFoundException) {
                return -4;
            }
            catch (DirectoryNotFoundException) {
                return -5;
            }
            catch (PathTooLongException) {
                return -6;
            }
            catch (Exception) {
                return -1;
            }
            return 0;
        }
    }
}
