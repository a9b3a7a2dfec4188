/*
 * Connects a host program to a payment terminal and exposes its commands as five groups (Manage,
 * Form, Device, Ped and Payload). The constructor builds one Communication from a
 * CommunicationSetting and gives it to every group, so GetReportStatus and Cancel act on whatever
 * command is running on that shared channel. UploadLog first asks the terminal, through Manage,
 * for SFTP connection details. It then copies log files into a timestamped staging folder, zips
 * them, uploads the zip with an SSH.NET SftpClient and deletes the local zip. PackMultiCommand and
 * UnpackMultiCommand map a request's exact runtime type to a packer that builds request bytes and
 * an unpacker that parses the reply; derived classes can override either one. ChangeLogSetting
 * replaces the process-wide log setting, whose FilePath and FileName UploadLog later reads to find
 * log files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Renci.SshNet;
using POSLinkCommon;
using POSLinkCommon.Device;
using POSLinkCommon.Form;
using POSLinkCore.CommunicationSetting;
using POSLinkCommon.Manage;
using POSLinkCommon.Payload;
using POSLinkCommon.Ped;
using POSLinkAdmin.Device;
using POSLinkAdmin.Form;
using POSLinkAdmin.Manage;
using POSLinkAdmin.Payload;
using POSLinkAdmin.Ped;

namespace POSLinkAdmin
{
    /// <summary>
    /// COM-visible so non-.NET point-of-sale hosts can drive the terminal; the fixed Guid keeps
    /// existing COM registrations valid, so it must not change.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), Guid("FA3BDF71-B604-48A1-AC98-7024080618E3")]  
    public class BaseTerminal
    {
        /// <summary>
        /// All command groups below share the one Communication built from this setting in the
        /// constructor.
        /// </summary>
        private CommunicationSetting _commSetting;

        /// <summary>
        /// Created once in the constructor and never reassigned here, so status and cancel always
        /// refer to the same channel the command groups use.
        /// </summary>
        private Communication _communication;

        /// <summary>
        /// UploadLog reaches this instance through the Manage property, which returns this same
        /// field.
        /// </summary>
        private POSLinkAdmin.Manage.Manage _manage;
          
        private POSLinkAdmin.Form.Form _form;

        private POSLinkAdmin.Device.Device _device;

        private POSLinkAdmin.Ped.Ped _ped;

        private POSLinkAdmin.Payload.Payload _payload;

        /// <summary>
        /// The group properties are get-only and return the instances built in the constructor, so
        /// a host can call into them but cannot swap them for others.
        /// </summary>
        public POSLinkAdmin.Manage.Manage Manage
        {
            get { return _manage; }
        }

        public POSLinkAdmin.Form.Form Form
        {
            get { return _form; }
        }

        public POSLinkAdmin.Device.Device Device
        {
            get { return _device; }
        }

        public POSLinkAdmin.Ped.Ped Ped
        {
            get { return _ped; }
        }

        public POSLinkAdmin.Payload.Payload Payload
        {
            get { return _payload; }
        }

        /// <summary>
        /// 获取当前正在执行的指令状态
        /// </summary>
        /// <returns></returns>
        public virtual int GetReportStatus()
        {
            // Delegates to the shared Communication, so it reports on whichever command group is
            // currently running.
            return _communication.GetReportStatus();
        }

        /// <summary>
        /// 取消操作
        /// </summary>
        public virtual void Cancel()
        {
            // Only raises a flag on the shared Communication; the running command has to notice
            // it, so this call does not wait for the command to stop.
            _communication.SetCancelFlag(true);
        }

        /// <summary>
        /// Asks the terminal for SFTP details, zips either the given files or the matching log
        /// files, and uploads the archive under a folder named by the terminal serial.
        /// posLinkUploadErrorCode is "0" on success, "1" when the SFTP connection fails, "2" when
        /// copying, zipping or upload throws, and "3" when no log folder or no log files exist. It
        /// stays null when the terminal command itself fails.
        /// </summary>
        public UploadResult UploadLog(string[] filePaths)
        {
            // Filled by the out parameter, and read only after the result code is Ok.
            UploadLogRsp rsp;

            // This blocks on a terminal round trip before any local file work starts, so a
            // terminal error leaves the file system untouched.
            ExecutionResult result =this.Manage.UploadLog(out rsp);

            // Created before the result check, so a failed terminal command still returns a fresh
            // object instead of null.
            UploadResult uploadResult = new UploadResult();

            // Any code other than Ok skips everything below and returns the fresh result
            // unchanged.
            if (result.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // An empty SFTP parameter means the terminal gave no upload target, so nothing is
                // zipped and only the terminal status is passed back, with "4" standing in when
                // that status is empty.
                if (rsp.SftpParameter == "")
                {
                    // Set to an empty string rather than "0", so a caller can tell that no local
                    // zip or upload was attempted.
                    uploadResult.posLinkUploadErrorCode = "";

                    // IsNullOrEmpty also covers null, while the outer test compares SftpParameter
                    // only with "", so a null SftpParameter goes on to Unpack instead of this
                    // branch.
                    if (String.IsNullOrEmpty(rsp.UploadStatus))
                    {
                        uploadResult.terminalUploadErrorCode = "4";
                    }
                    else
                    {
                        uploadResult.terminalUploadErrorCode = rsp.UploadStatus;
                    }

                    return uploadResult;
                }

                // Unpack fills Url, Port, UserName, Password, Path and Sn, which are used below as
                // the SFTP target and as the reported serial.
                var sftpData = new SftpData();

                sftpData.Unpack(rsp.SftpParameter);

                // Starts at "0". Later steps overwrite it with "1", "2" or "3", and the upload
                // runs only while it is still "0".
                uploadResult.posLinkUploadErrorCode = "0";
                // Copied exactly as received. Unlike the no-SFTP branch above, an empty terminal
                // status is not replaced with "4" here.
                uploadResult.terminalUploadErrorCode = rsp.UploadStatus;
                uploadResult.Sn = sftpData.Sn;

                // A timestamp to the second keeps each run's staging folder and zip distinct, for
                // example POSLink20240131093005.
                var currentTime = DateTime.Now;
                // Zero padding gives a fixed 14-digit suffix, so staging names of different runs
                // never differ in length.
                string year = currentTime.Year.ToString("D4");
                string month = currentTime.Month.ToString("D2");
                string day = currentTime.Day.ToString("D2");
                string hour = currentTime.Hour.ToString("D2");
                string minute = currentTime.Minute.ToString("D2");
                string second = currentTime.Second.ToString("D2");

                // With no configured log path, staging falls back to the process working
                // directory.
                string currentPath = System.Environment.CurrentDirectory;

                // Default staging path: the working directory plus "POSLink", which is used only
                // when no log path is configured.
                string logReal = currentPath + Path.DirectorySeparatorChar + "POSLink";
                // This is the setting that ChangeLogSetting replaces. It decides both where log
                // files are read from and where staging happens.
                string logPath = POSLinkCommon.Common.Log.LogSetting.FilePath;  
                // Used below both as the required file-name prefix and as the text removed before
                // the number is parsed.
                string logName = POSLinkCommon.Common.Log.LogSetting.FileName;  
                if (!string.IsNullOrEmpty(logPath))
                {
                    // Avoids a doubled separator when the configured path already ends in one.
                    if (!logPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        logReal = logPath + Path.DirectorySeparatorChar + "POSLink";
                    }
                    else
                    {
                        logReal = logPath + "POSLink";
                    }
                }

                // For example, logPath "C:\logs" gives a staging folder "C:\logs\POSLink" followed
                // by the 14 timestamp digits, and the zip name adds ".zip" to that.
                logReal += year + month + day + hour + minute + second;

                // With no explicit files, only files named logName followed by digits and ".txt"
                // are collected, for example "POSLog12.txt" when logName is "POSLog". Files whose
                // middle part is not an integer are skipped.
                if (filePaths == null || filePaths.Length == 0)
                {
                    // This check and delete sit outside any try block, so an exception here leaves
                    // UploadLog instead of being turned into code "2".
                    if (Directory.Exists(logReal))
                    {
                        // The non-recursive Delete throws if a leftover folder of the same name is
                        // not empty.
                        Directory.Delete(logReal);
                    }

                    // The automatic collection needs a configured log path. Without one this
                    // branch reports "3" and the working-directory fallback for logReal goes
                    // unused.
                    if (!string.IsNullOrEmpty(logPath))
                    {
                        // The staging folder sits inside logPath, so its own files are not picked
                        // up because GetFiles lists only files at the top level, not subfolders.
                        Directory.CreateDirectory(logReal);

                        // GetFiles returns full paths, which is why each entry is cut down to its
                        // bare name below.
                        var logFileEntries = Directory.GetFiles(logPath);
                        // An empty log folder gives "3", which then skips the zip-and-upload stage
                        // because that stage needs "0".
                        if (logFileEntries.Length != 0)
                        {
                            try
                            {
                                // If files exist but none of them matches the name rule, nothing
                                // is copied. An empty zip is still created and uploaded with the
                                // code left at "0".
                                for (var index = 0; index < logFileEntries.Length; index++)
                                {
                                    var tempFileEntry = logFileEntries[index];

                                    // With a separator present this points at the last one. With
                                    // none, it is -1, and Substring(0) keeps the whole entry.
                                    var dirIndex = logFileEntries[index].LastIndexOf(Path.DirectorySeparatorChar);
                                    // The array entry is overwritten with the bare file name,
                                    // while tempFileEntry keeps the full source path for the copy.
                                    logFileEntries[index] = logFileEntries[index].Substring(dirIndex + 1);

                                    int num;
                                    // Replace removes every occurrence of logName, not just the
                                    // leading one. "POSLog.txt" leaves an empty middle part that
                                    // TryParse rejects, so that file is skipped.
                                    if (logFileEntries[index].EndsWith(@".txt")
                                        && logFileEntries[index].StartsWith(logName)
                                        && int.TryParse(logFileEntries[index].Replace(@".txt", "").Replace(logName, ""), out num))
                                    {
                                       // File.Copy without the overwrite flag throws if the target
                                       // exists. Names from one GetFiles call are distinct and the
                                       // folder is new, so no collision occurs here.
                                       File.Copy(tempFileEntry, logReal + Path.DirectorySeparatorChar + logFileEntries[index]);
                                    }
                                }

                                // The zip is written beside the staging folder, not inside it, so
                                // CreateFromDirectory does not pick up its own output. The folder
                                // is then removed and only the zip remains.
                                ZipFile.CreateFromDirectory(logReal, logReal + @".zip");

                                // The recursive delete also removes the copied files, leaving only
                                // the zip next to where the folder was.
                                Directory.Delete(logReal, true);
                            }
                            catch (Exception e)
                            {
                                // Only the message is logged. Code "2" blocks the upload, and a
                                // zip that was already written is deleted at the end.
                                POSLinkCommon.Common.Log.WriteLog(POSLinkCommon.Log.LogTypeEnum.ERROR, e.Message,POSLinkCommon.Log.ConvertMessageTypeEnum.Empty,false);
                                uploadResult.posLinkUploadErrorCode = "2";
                            }
                        }
                        else
                        {
                            // Same code as for a missing log path, so a caller cannot tell "no
                            // files" apart from "no folder configured".
                            uploadResult.posLinkUploadErrorCode = "3";
                        }
                    }
                    else
                    {
                        uploadResult.posLinkUploadErrorCode = "3";
                    }
                }
                else
                {
                    // A parallel array: logFiles[i] holds the bare file name of filePaths[i] and
                    // is used as the copy target inside the staging folder.
                    var logFiles = new string[filePaths.Length];

                    // Always true here, since this branch runs only when filePaths is non-empty.
                    if (logFiles.Length != 0)
                    {
                        try
                        {
                            for (var index = 0; index < filePaths.Length; index++)
                            {
                                // Only the platform's own separator is searched for, so a path
                                // using the other kind of slash keeps its folder part in the name.
                                var dirIndex = filePaths[index].LastIndexOf(Path.DirectorySeparatorChar);
                                // Only the bare name is kept, so two inputs with the same file
                                // name in different folders collide and the second File.Copy
                                // throws, which gives code "2".
                                logFiles[index] = filePaths[index].Substring(dirIndex + 1);
                            }

                            // Unlike the automatic branch, this delete sits inside the try, so a
                            // leftover non-empty folder yields code "2" instead of an exception.
                            if (Directory.Exists(logReal))
                            {
                                Directory.Delete(logReal);
                            }

                            // Every input is copied into this folder, so the zip holds only the
                            // caller's files and no other logs.
                            Directory.CreateDirectory(logReal);

                            for (var index = 0; index < filePaths.Length; index++)
                            {
                                // A missing or unreadable source file throws here. The code
                                // becomes "2" and no partial zip is uploaded, because the upload
                                // needs "0".
                                File.Copy(filePaths[index], logReal + Path.DirectorySeparatorChar + logFiles[index]);
                            }

                            // As in the other branch, the zip sits beside the staging folder, not
                            // inside it.
                            ZipFile.CreateFromDirectory(logReal, logReal + @".zip");

                            Directory.Delete(logReal, true);
                        }
                        catch (Exception e)
                        {
                            // The error is logged in the same way as in the automatic branch.
                            POSLinkCommon.Common.Log.WriteLog(POSLinkCommon.Log.LogTypeEnum.ERROR, e.Message, POSLinkCommon.Log.ConvertMessageTypeEnum.Empty, false);
                            uploadResult.posLinkUploadErrorCode = "2";
                        }
                    }
                }

                // Both conditions must hold, so codes "2" and "3", or a zip that was never
                // written, skip the network step entirely.
                if (uploadResult.posLinkUploadErrorCode == "0" && File.Exists(logReal + @".zip"))
                {
                    // Filled by TryParse on the next line.
                    int port;

                    // A port that does not parse leaves port at 0.
                    int.TryParse(sftpData.Port, out port);

                    // The using block disposes the client when leaving the block, whether the
                    // upload succeeded or not.
                    using (var sftp = new SftpClient(sftpData.Url, port, sftpData.UserName, sftpData.Password))
                    {
                        try
                        {
                            // Connection errors are caught but, unlike the other failures, are not
                            // written to the log.
                            sftp.Connect();
                        }
                        catch (Exception)
                        {
                            // A failed connect is recorded, and the IsConnected check below then
                            // also reports "1".
                            uploadResult.posLinkUploadErrorCode = "1";
                        }

                        // Checked even after a caught Connect exception, so that case falls
                        // through to the else branch, which again sets "1".
                        if (sftp.IsConnected)
                        {
                            FileStream uploadfileStream = null;
                            try
                            {
                                // The zip was confirmed to exist, so OpenOrCreate opens it at
                                // position 0 and the whole archive is streamed.
                                uploadfileStream = new FileStream((logReal + @".zip"),FileMode.OpenOrCreate,FileAccess.ReadWrite);

                                // Normalises the remote folder to a leading and a trailing "/", so
                                // "logs" becomes "/logs/" and the target becomes "/logs/<Sn>/<zip
                                // name>".
                                if (!sftpData.Path.StartsWith("/"))
                                {
                                    // Only this local SftpData object is changed, and it is
                                    // discarded when the method returns.
                                    sftpData.Path = "/" + sftpData.Path;
                                }

                                if (!sftpData.Path.EndsWith("/"))
                                {
                                    sftpData.Path += "/";
                                }

                                // The remote file keeps the local zip name, "POSLink" plus the 14
                                // timestamp digits plus ".zip".
                                String fileName = Path.GetFileName(logReal + @".zip");

                                // No remote folder is created here, so the Sn folder under Path
                                // must already exist on the server. Otherwise the SFTP write fails
                                // and the code becomes "2".
                                sftp.UploadFile(uploadfileStream, sftpData.Path + sftpData.Sn + "/" + fileName);

                                // The stream is closed before the finally block runs, and the
                                // second Dispose there has no further effect on FileStream.
                                uploadfileStream.Close();

                                uploadfileStream.Dispose();
                            }
                            catch (Exception e)
                            {
                                // The upload error message is logged in the same format as the zip
                                // errors.
                                POSLinkCommon.Common.Log.WriteLog(POSLinkCommon.Log.LogTypeEnum.ERROR, e.Message, POSLinkCommon.Log.ConvertMessageTypeEnum.Empty, false);
                                // Overwrites "0" so that IsSuccessful stays unset below.
                                uploadResult.posLinkUploadErrorCode = "2";
                            }
                            finally
                            {
                                if (uploadfileStream != null)
                                {
                                    uploadfileStream.Dispose();
                                }
                            }
                        }
                        else
                        {
                            // Reached when Connect threw or returned without a connection. Both
                            // cases give "1".
                            uploadResult.posLinkUploadErrorCode = "1";
                        }
                    }

                    // Success needs both the local upload and the terminal's own status to be "0".
                    if (uploadResult.posLinkUploadErrorCode == "0" && uploadResult.terminalUploadErrorCode == "0")
                    {
                        // The only place IsSuccessful is set in this method, so every other path
                        // leaves it as UploadResult initialises it.
                        uploadResult.IsSuccessful = true;
                    }

                }

                // The local zip is removed on every path once SFTP data was received, whether the
                // upload worked or not.
                if (File.Exists(logReal + @".zip"))
                {
                    // A staging folder left behind by an exception during copying is not removed
                    // here; only the zip is.
                    File.Delete(logReal + @".zip");
                }          
            }

            // Codes "1", "2" and "3" all come back in the same object with the terminal status
            // still filled in.
            return uploadResult;         
        }

        /// <summary>
        /// Every command group gets the same Communication and protocol flag, so they share
        /// connection, status and cancel state.
        /// </summary>
        protected BaseTerminal(CommunicationSetting commSetting, int protocalFlag = 0)
        {
            // The setting is kept only in this field, and the Communication below is built from
            // it.
            _commSetting = commSetting;
            // Built before the groups because each group constructor receives it.
            _communication = new Communication(_commSetting);
            // protocalFlag is passed through unchanged to every group. Its default of 0 applies
            // when a derived class omits it.
            _manage = new POSLinkAdmin.Manage.Manage(_communication, protocalFlag);
            _form = new POSLinkAdmin.Form.Form(_communication, protocalFlag);
            _device = new POSLinkAdmin.Device.Device(_communication, protocalFlag);
            _ped = new POSLinkAdmin.Ped.Ped(_communication, protocalFlag);
            _payload = new POSLinkAdmin.Payload.Payload(_communication, protocalFlag);
        }

        /// <summary>
        /// 更改日志设置
        /// </summary>
        /// <param name="logSetting"></param>
        protected static void ChangeLogSetting(POSLinkCore.LogSetting logSetting)
        {
            // A null setting is ignored and the current log setting stays in force.
            if (logSetting != null)
            {
                // Log.LogSetting is static, so the change affects every terminal instance in the
                // process, including the log path that later UploadLog calls read.
                POSLinkCommon.Common.Log.LogSetting = logSetting;
            }
        }

        /// <summary>
        /// Dispatch uses exact type equality, so a subclass of a request type matches no branch and
        /// yields a null buffer. An unlisted type also returns null.
        /// </summary>
        protected virtual byte[] PackMultiCommand(Request request)
        {
            // Stays null when no branch matches, and the caller receives that null.
            byte[] buffer = null;

            // GetType on a null request throws a NullReferenceException before any branch is
            // tried.
            if (request.GetType() == typeof(CameraScanRequest))
            {
                // The exact type match means the as cast cannot yield null here.
                buffer = CameraScanPacker.Pack(request as CameraScanRequest);
            }
            else if (request.GetType() == typeof(CardInsertDetectionRequest))
            {
                // This Pack takes no argument, so no field of the request object reaches the
                // bytes. The same holds for the other argument-less packers below.
                buffer = CardInsertDetectionPacker.Pack();
            }
            else if (request.GetType() == typeof(MifareCardRequest))
            {
                buffer = MifareCardPacker.Pack(request as MifareCardRequest);
            }
            else if (request.GetType() == typeof(PrinterRequest))
            {
                buffer = POSLinkCommon.Device.PrinterPacker.Pack(request as PrinterRequest);
            }
            else if (request.GetType() == typeof(ClearMessageRequest))
            {
                buffer = ClearMessagePacker.Pack();
            }
            else if (request.GetType() == typeof(InputTextRequest))
            {
                buffer = InputTextPacker.Pack(request as InputTextRequest);
            }
            else if (request.GetType() == typeof(RemoveCardRequest))
            {
                buffer = RemoveCardPacker.Pack(request as RemoveCardRequest);
            }
            else if (request.GetType() == typeof(ShowDialogRequest))
            {
                buffer = ShowDialogPacker.Pack(request as ShowDialogRequest);
            }
            else if (request.GetType() == typeof(ShowDialogFormRequest))
            {
                buffer = ShowDialogFormPacker.Pack(request as ShowDialogFormRequest);
            }
            else if (request.GetType() == typeof(ShowItemRequest))
            {
                buffer = ShowItemPacker.Pack(request as ShowItemRequest);
            }
            else if (request.GetType() == typeof(ShowMessageRequest))
            {
                buffer = ShowMessagePacker.Pack(request as ShowMessageRequest);
            }
            else if (request.GetType() == typeof(ShowMessageCenterRequest))
            {
                buffer = ShowMessageCenterPacker.Pack(request as ShowMessageCenterRequest);
            }
            else if (request.GetType() == typeof(ShowTextBoxRequest))
            {
                buffer = ShowTextBoxPacker.Pack(request as ShowTextBoxRequest);
            }
            else if (request.GetType() == typeof(CheckFileRequest))
            {
                buffer = CheckFilePacker.Pack(request as CheckFileRequest);
            }
            else if (request.GetType() == typeof(DeleteImageRequest))
            {
                buffer = DeleteImagePacker.Pack(request as DeleteImageRequest);
            }
            else if (request.GetType() == typeof(DoSignatureRequest))
            {
                buffer = DoSignaturePacker.Pack(request as DoSignatureRequest);
            }
            else if (request.GetType() == typeof(GetSafParametersRequest))
            {
                buffer = GetSafParametersPacker.Pack();
            }
            else if (request.GetType() == typeof(GetSignatureRequest))
            {
                buffer = GetSignaturePacker.Pack();
            }
            else if (request.GetType() == typeof(GetVariableRequest))
            {
                buffer = GetVariablePacker.Pack(request as GetVariableRequest);
            }
            else if (request.GetType() == typeof(InitRequest))
            {
                buffer = InitPacker.Pack();
            }
            else if (request.GetType() == typeof(InputAccountRequest))
            {
                buffer = InputAccountPacker.Pack(request as InputAccountRequest);
            }
            else if (request.GetType() == typeof(RebootRequest))
            {
                buffer = RebootPacker.Pack();
            }
            else if (request.GetType() == typeof(ReprintRequest))
            {
                buffer = ReprintPacker.Pack(request as ReprintRequest);
            }
            else if (request.GetType() == typeof(ResetScreenRequest))
            {
                buffer = ResetScreenPacker.Pack();
            }
            else if (request.GetType() == typeof(ClearCardBufferRequest))
            {
                buffer = ClearCardBufferPacker.Pack();
            }
            else if (request.GetType() == typeof(SetSafParametersRequest))
            {
                buffer = SetSafParametersPacker.Pack(request as SetSafParametersRequest);
            }
            else if (request.GetType() == typeof(SetVariableRequest))
            {
                buffer = SetVariablePacker.Pack(request as SetVariableRequest);
            }
            else if (request.GetType() == typeof(TokenAdministrativeRequest))
            {
                buffer = TokenAdministrativePacker.Pack(request as TokenAdministrativeRequest);
            }
            else if (request.GetType() == typeof(VasPushDataRequest))
            {
                buffer = VasPushDataPacker.Pack(request as VasPushDataRequest);
            }
            else if (request.GetType() == typeof(SetApplePayVasParametersRequest))
            {
                buffer = SetApplePayVasParametersPacker.Pack(request as SetApplePayVasParametersRequest);
            }
            else if (request.GetType() == typeof(SetGoogleSmartTapParametersRequest))
            {
                buffer = SetGoogleSmartTapParametersPacker.Pack(request as SetGoogleSmartTapParametersRequest);
            }
            else if (request.GetType() == typeof(ConfigurePinRequest))
            {
                buffer = ConfigurePinPacker.Pack(request as ConfigurePinRequest);
            }
            else if (request.GetType() == typeof(PrintBatchReportRequest))
            {
                buffer = PrintBatchReportPacker.Pack(request as PrintBatchReportRequest);
            }
            else if (request.GetType() == typeof(UpdatePaymentParametersRequest))
            {
                buffer = UpdatePaymentParametersPacker.Pack();
            }
            else if (request.GetType() == typeof(UploadLogsRequest))
            {
                buffer = UploadLogsPacker.Pack(request as UploadLogsRequest);
            }
            else if (request.GetType() == typeof(PayloadRequest))
            {
                buffer = PayloadPacker.Pack(request as PayloadRequest);
            }
            else if (request.GetType() == typeof(GetPedInformationRequest))
            {
                buffer = GetPedInfoPacker.Pack(request as GetPedInformationRequest);
            }
            else if (request.GetType() == typeof(IncreaseKsnRequest))
            {
                buffer = IncreaseKsnPacker.Pack(request as IncreaseKsnRequest);
            }
            else if (request.GetType() == typeof(MacCalculationRequest))
            {
                buffer = MacCalculationPacker.Pack(request as MacCalculationRequest);
            }
            else if (request.GetType() == typeof(SessionKeyInjectionRequest))
            {
                buffer = SessionKeyInjectionPacker.Pack(request as SessionKeyInjectionRequest);
            }
            else if (request.GetType() == typeof(CustomDataEncryptionRequest))
            {
                buffer = CustomDataEncryptionPacker.Pack(request as CustomDataEncryptionRequest);
            }


            // Callers must handle a null buffer for unlisted or subclassed request types.
            return buffer;
        }

        /// <summary>
        /// Dispatch uses exact type equality, and an unmatched request type returns null.
        /// UpdateResourceFileRequest is handled here but has no branch in PackMultiCommand.
        /// </summary>
        protected virtual Response UnpackMultiCommand(byte[] byteResponse, Request request)
        {
            // Like PackMultiCommand, this throws on a null request, and byteResponse is passed to
            // the unpacker without a null check here.
            if (request.GetType() == typeof(CameraScanRequest))
            {
                return CameraScanUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(CardInsertDetectionRequest))
            {
                return CardInsertDetectionUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(MifareCardRequest))
            {
                return MifareCardUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(PrinterRequest))
            {
                return POSLinkCommon.Device.PrinterUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(ClearMessageRequest))
            {
                return ClearMessageUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(InputTextRequest))
            {
                return InputTextUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(RemoveCardRequest))
            {
                return RemoveCardUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(ShowDialogRequest))
            {
                return ShowDialogUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(ShowDialogFormRequest))
            {
                return ShowDialogFormUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(ShowItemRequest))
            {
                return ShowItemUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(ShowMessageRequest))
            {
                return ShowMessageUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(ShowMessageCenterRequest))
            {
                return ShowMessageCenterUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(ShowTextBoxRequest))
            {
                return ShowTextBoxUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(CheckFileRequest))
            {
                return CheckFileUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(DeleteImageRequest))
            {
                return DeleteImageUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(DoSignatureRequest))
            {
                return DoSignatureUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(GetSafParametersRequest))
            {
                return GetSafParametersUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(GetSignatureRequest))
            {
                return GetSignatureUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(GetVariableRequest))
            {
                return GetVariableUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(InitRequest))
            {
                return InitUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(InputAccountRequest))
            {
                return InputAccountUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(RebootRequest))
            {
                return RebootUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(ReprintRequest))
            {
                return ReprintUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(ResetScreenRequest))
            {
                return ResetScreenUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(ClearCardBufferRequest))
            {
                return ClearCardBufferUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(SetSafParametersRequest))
            {
                return SetSafParametersUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(SetVariableRequest))
            {
                return SetVariableUnpacker.UnPack(byteResponse);
            }

            if (request.GetType() == typeof(TokenAdministrativeRequest))
            {
                return TokenAdministrativeUnpacker.UnPack(byteResponse);
            }

            // A request of this type is unpacked here, but PackMultiCommand returns null for it,
            // so its bytes must come from somewhere other than that method.
            if (request.GetType() == typeof(UpdateResourceFileRequest))
            {
                return UpdateResourceFileUnpacker.UnPack(byteResponse);
            }

            if (request.GetType() == typeof(VasPushDataRequest))
            {
                return VasPushDataUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(SetApplePayVasParametersRequest))
            {
                return SetApplePayVasParametersUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(SetGoogleSmartTapParametersRequest))
            {
                return SetGoogleSmartTapParametersUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(ConfigurePinRequest))
            {
                return ConfigurePinUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(PrintBatchReportRequest))
            {
                return PrintBatchReportUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(UpdatePaymentParametersRequest))
            {
                return UpdatePaymentParametersUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(UploadLogsRequest))
            {
                return UploadLogsUnpacker.UnPack(byteResponse);
            }

            if (request.GetType() == typeof(PayloadRequest))
            {
                return PayloadUnpacker.UnPack(byteResponse);
            }

            if (request.GetType() == typeof(GetPedInformationRequest))
            {
                // The Ped unpackers are named through the POSLinkCommon.Ped namespace.
                return POSLinkCommon.Ped.GetPedInfoUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(IncreaseKsnRequest))
            {
                return POSLinkCommon.Ped.IncreaseKsnUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(MacCalculationRequest))
            {
                return POSLinkCommon.Ped.MacCalculationUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(SessionKeyInjectionRequest))
            {
                return POSLinkCommon.Ped.SessionKeyInjectionUnpacker.UnPack(byteResponse);
            }
            if (request.GetType() == typeof(CustomDataEncryptionRequest))
            {
                return POSLinkCommon.Ped.CustomDataEncryptionUnpacker.UnPack(byteResponse);
            }

            // Reached for any request type not listed above, and also for subclasses of listed
            // types.
            return null;
        }
    }
}
