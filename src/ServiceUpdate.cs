/*
 * Runs as a Windows service that keeps a soft-key service and a separately installed license
 * service up to date from a remote update server. OnStart reads the port and proxy from
 * Server.exe's configuration, makes the Log and Upgrade folders, and starts one worker thread that
 * runs UpdateWork. The worker first waits for the soft-key service to be registered, then applies
 * any license package already cached, then loops. Each pass asks the server for the newest
 * version, downloads and extracts a zip, backs up and stops the old files and processes, installs
 * the new ones and restarts the service. The static port, proxy and test flags and the two
 * volatile flags are shared between OnStart, OnStop and the worker, and the volatile flags let
 * OnStop end the loop.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Configuration;

using System.Diagnostics;
using System.ComponentModel;
using System.Configuration.Install;
using System.Runtime.Serialization.Json;
using System.Net;
using System.Net.Cache;
using System.IO;
using System.Web;
using ICSharpCode.SharpZipLib.Zip;

namespace WelviFen
{
    /// <summary>
    /// Settings, paths and stop flags live in fields, so the service-control callbacks and the
    /// worker thread see the same values.
    /// </summary>
    public class ServiceUpdate : ServiceBase
    {

        private readonly string SOFTKEY_SERVICE_NAME = "EVMETORKeyService";//软锁服务名称
        private readonly string SOFTKEY_SERVICE_EXE = "EVMETORKeyService.exe";//软锁服务 exe 名称
        private readonly string SOFTKEY_SERVER_EXE = "Server.exe";//软锁服务通讯服务器 exe 名称

        /// <summary>
        /// Sent as the Content of the version query to pick the soft-key package; UPDATE_BSLICENSE
        /// picks the license package through the same query.
        /// </summary>
        private readonly string UPDATE_HQKEYFILE = "WelviFen";//软锁服务更新服务器的参数说明

        private readonly string UPDATE_BSLICENSE = "EVMETORLicenseUpdate";//许可服务

        //更新包存储服务器
        private readonly string PlatformFileUrl5 = "http://sk5.update.example:8468";//许可服务 -- 更新参数服务器URL 
        /// <summary>
        /// Downloads try this host first and fall back to PlatformFileUrl5; version queries go only
        /// to PlatformFileUrl5.
        /// </summary>
        private readonly string PlatformFileUrl6 = "http://sk6.update.example:80";//许可服务 -- 更新参数服务器URL 

        private readonly string LicenseService_NAME = "EVMETORLicenseService";//许可服务名称
        private readonly string LicenseService_Config_EXE = "ServiceConfig.exe";//许可服务配置 exe 名称
        private readonly string LicenseService_Server_EXE = "LicenseService.exe";//许可服务 exe 名称

        //自动更新软锁服务 和 安装在线版软锁服务
        public ServiceUpdate()
        {
            // Sets ServiceName, which ServiceBase needs before the service control manager can
            // drive the service.
            InitializeComponent();
        }

        //软锁服务 -- 代理服务器地址
        private static string mProxyServer = string.Empty;
        //软锁服务 -- 端口
        private static int mServerPort = 11108;
        /// <summary>
        /// True when Log\Debug.do exists at start. It turns on logging of server replies and sleep
        /// hours, and lets the license install run at any hour rather than only from 0 to 4.
        /// </summary>
        private static bool mIsTest = false;

        /// <summary>
        /// The single worker running UpdateWork; OnStop uses it to tell whether there is anything
        /// to wait for.
        /// </summary>
        private Thread mThread;
        //后台工作线程工作标志
        private volatile bool mIsWorking;
        //令线程停止工作
        private volatile bool mThreadStoped;

        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            // A failure here is logged only, so the worker still starts with whatever port, proxy
            // and test values are already set.
            try
            {
                string sPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                if (!Directory.Exists(sPath))
                {
                    Directory.CreateDirectory(sPath);
                }
                // DownloadFile writes its temporary file into Upgrade and File.Create does not
                // make folders, so this folder must exist before any download.
                sPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Upgrade");
                if (!Directory.Exists(sPath))
                {
                    Directory.CreateDirectory(sPath);
                }

                // An unreadable or low port falls back to the default: "abc" parses to 0 and
                // "4000" is below 5000, so both become 11108.
                string portStr = GetConfigValue("ServerPort", "11108");
                mServerPort = IntParse(portStr);
                if (mServerPort < 5000)
                {
                    mServerPort = 11108;
                }

                //代理服务器地址
                mProxyServer = GetConfigValue("ProxyServer", "").Trim();

                //开发测试版，log文件夹存在Debug.do 文件
                mIsTest = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "Debug.do"));
            }
            catch (Exception ex)
            {
                // Exceptions from folder creation or configuration reading end up here; the
                // defaults set in the field initializers remain.
                GLog.WriteLog(ex.ToString());
            }

            // Both flags must be set before Start: the loop tests mIsWorking, and OnStop waits
            // until mThreadStoped turns true.
            mIsWorking = true;
            mThreadStoped = false;
            mThread = new Thread(UpdateWork);
            mThread.Start();
        }

        /// <summary>
        /// 停止服务
        /// </summary>
        protected override void OnStop()
        {
            // Clearing mIsWorking makes every loop and download step in the worker exit at its
            // next check. Interrupt breaks any Thread.Sleep, and the worker swallows that
            // exception and rechecks the flag. OnStop keeps interrupting until UpdateWork sets
            // mThreadStoped as its last step.
            if (mThread != null)
            {
                mIsWorking = false;
                while (!mThreadStoped)
                {
                    try
                    {
                        // Interrupt can come before the worker reaches a sleep, so it is repeated
                        // until the worker reports it has stopped.
                        mThread.Interrupt();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        ///  软锁服务 自动更新
        /// </summary>
        private void UpdateWork()
        {
            //当前软件工作的目录
            string WorkPath = System.AppDomain.CurrentDomain.BaseDirectory;
            //获取当前服务的终端码
            string TerminalCode = string.Empty;
            //存放从更新服务器获取的核心服务最新版本
            string onlineVersion = string.Empty;
            //本地已安装的核心服务版本
            string localVersion = string.Empty;
            // Has three phases: wait for the soft-key service, apply any cached license package,
            // then the hourly update loop that runs until mIsWorking clears.
            GLog.WriteLog("自动更新服务 工作中......");
            GLog.WriteLog("自动更新服务 软锁服务端口号：" + mServerPort.ToString());
            //检测服务是否存在，如果存在但未运行则开启服务
            while (mIsWorking)
            {
                // Polls every 10 seconds. Nothing below runs until the soft-key service is
                // registered, because the terminal code comes from that service's local endpoint.
                try
                {
                    Thread.Sleep(10000);
                }
                catch { }
                // Errors from querying or starting the service are swallowed, so a service that
                // cannot start is simply retried on the next poll.
                try
                {
                    if (ServiceIsExisted(SOFTKEY_SERVICE_NAME))
                    {
                        if (!ServiceIsRunning(SOFTKEY_SERVICE_NAME))
                        {
                            if (ServiceStart(SOFTKEY_SERVICE_NAME))
                            {
                                GLog.WriteLog("自动更新服务 开启服务: " + SOFTKEY_SERVICE_NAME);
                            }
                        }
                        // Leaves the wait loop once the service exists, whether or not it started.
                        break;
                    }
                }
                catch { }
            }

            //代理服务器地址
            mProxyServer = GetConfigValue("ProxyServer", "").Trim();

            #region 如果存在许可服务新版本文件则先升级在线许可服务客户端
            // The loop below keeps this zip when it downloads outside the install hours. At
            // startup the package is applied at once, whatever the hour.
            string updateZip = Path.Combine(WorkPath, "Upgrade\\LicenseServiceUpdate.zip");
            string unzipPath = Path.Combine(WorkPath, "Upgrade\\LicenseServiceUpdate");

            if (File.Exists(updateZip))
            {
                if (ServiceIsExisted(LicenseService_NAME))
                {
                    try
                    {
                        GLog.WriteLog("更新服务启动时，检测到已下载的许可服务的更新文件,准备更新许可服务......");
                        string licenseWorkPath = string.Empty;

                        // ImagePath is read from the registry; quotes are stripped so FileInfo
                        // gets a plain path and the install folder is its directory.
                        string LicenseImagePath = SIRegEditor.GetRegistryKey("HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\Services\\EVMETORLicenseService", "ImagePath", string.Empty);
                        if (!string.IsNullOrWhiteSpace(LicenseImagePath))
                        {
                            licenseWorkPath = new FileInfo(LicenseImagePath.Trim('"')).DirectoryName;
                            UpdateLicenseService(licenseWorkPath, updateZip, unzipPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        GLog.WriteLog("许可服务更新失败：" + ex.Message);
                    }
                }
            }
            #endregion

            //下载是否成功
            bool isCheckOkSoftkey = false;
            // The two flags mean "done for this cycle". They stay false after a failed query or
            // install so the next 10-minute pass retries, and they are reset after the long
            // nightly sleep.
            bool isUpdateSoftkey = false;
            bool isUpdateLicense = false;

            while (mIsWorking)
            {
                // The code is fetched again on every pass until it is not empty. Until then an
                // empty TerminalCode is sent in the version query.
                if (string.IsNullOrWhiteSpace(TerminalCode))
                {
                    TerminalCode = GetSoftKeyHostCode();
                }

                #region 检测核心服务软锁
                try
                {
                    // Once the soft-key check succeeds for this cycle, later passes skip it until
                    // the nightly reset.
                    if (!isUpdateSoftkey)
                    {
                        onlineVersion = string.Empty;
                        localVersion = string.Empty;

                        // A missing executable leaves localVersion empty. CompareVersion then
                        // returns true for any four-part online version, which forces an install.
                        string softkeypath = Path.Combine(WorkPath, SOFTKEY_SERVICE_EXE);
                        if (File.Exists(softkeypath))
                        {
                            var versionInfo = FileVersionInfo.GetVersionInfo(softkeypath);
                            localVersion = string.Format("{0}.{1}.{2}.{3}", versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
                        }

                        GLog.WriteLog("软锁服务检查升级，获取版本信息");

                        // A good reply is "version\nfilename\nprevious version". An empty or short
                        // reply leaves onlineVersion empty, so nothing is downloaded and the check
                        // is retried.
                        var content = GetRemoteVersion(UPDATE_HQKEYFILE, TerminalCode);
                        var items = content.Split(new char[] { '\n' });
                        if (items.Length >= 3)
                        {
                            onlineVersion = items[0].Trim();
                            GLog.WriteLog("软锁服务 本地版本信息：" + localVersion);
                            GLog.WriteLog("软锁服务 新的版本信息：" + items[0].Trim());
                        }

                        // Stop checks come between the slow steps, so a service stop does not wait
                        // for a download or extraction to begin.
                        if (!mIsWorking)
                        {
                            break;
                        }

                        if (CompareVersion(onlineVersion, localVersion))
                        {
                            string unzip = Path.Combine(WorkPath, "Upgrade\\SoftKeyUpdate");
                            string updateZipPackage = Path.Combine(WorkPath, "Upgrade\\SoftKeyUpdate.zip");
                            // Clears the old package and extraction folder so files from an
                            // earlier package cannot mix with the new one.
                            if (File.Exists(updateZipPackage))
                            {
                                File.Delete(updateZipPackage);
                            }
                            if (Directory.Exists(unzip))
                            {
                                Directory.Delete(unzip, true);
                            }

                            // For the soft-key package, the primary host uses the /ZipFile/cwg/
                            // folder and the fallback host uses /ZipFile/.
                            isCheckOkSoftkey = DownloadFile(PlatformFileUrl6 + "/ZipFile/cwg/", items[1].Trim(), updateZipPackage);
                            if (!isCheckOkSoftkey)
                            {
                                //当6号地址下载失败时，尝试5号地址
                                isCheckOkSoftkey = DownloadFile(PlatformFileUrl5 + "/ZipFile/", items[1].Trim(), updateZipPackage);
                            }

                            if (!mIsWorking)
                            {
                                break;
                            }

                            // Extraction runs only after a download reports success and the zip is
                            // present.
                            if (isCheckOkSoftkey)
                            {
                                if (File.Exists(updateZipPackage))
                                {
                                    FastZip unZip = new FastZip();
                                    unZip.ExtractZip(updateZipPackage, unzip, "");
                                }
                            }

                            if (!mIsWorking)
                            {
                                break;
                            }

                            // All three core files must be in the package before anything
                            // installed is touched. If one is missing, nothing is replaced and
                            // isUpdateSoftkey stays false, so the next pass downloads again.
                            if (File.Exists(Path.Combine(unzip, SOFTKEY_SERVICE_EXE)) && File.Exists(Path.Combine(unzip, SOFTKEY_SERVER_EXE)) && File.Exists(Path.Combine(unzip, "Server.BLL.dll")))
                            {
                                // Order matters: BackupFile stops the service, kills its processes
                                // and moves the old files away. The copy then fills the folder,
                                // and StartService registers the service if needed and starts it.
                                BackupFile();
                                DirectoryCopy(unzip, WorkPath, true, true, false);
                                StartService();
                                isUpdateSoftkey = true;
                            }
                        }
                        else if (!string.IsNullOrWhiteSpace(onlineVersion))
                        {
                            // The server answered but its version is not newer, so the soft-key
                            // check is complete for this cycle.
                            isUpdateSoftkey = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    GLog.WriteLog("自动更新服务 异常：" + ex.ToString());
                }
                #endregion

                #region 检测许可服务
                try
                {
                    // Same pattern as the soft-key check, but the install folder comes from the
                    // license service's registry ImagePath rather than this service's folder.
                    if (!isUpdateLicense)
                    {
                        //许可服务的安装路径
                        string LicenseProgramExe = null;
                        string licenseWorkPath = null;

                        onlineVersion = string.Empty;
                        localVersion = string.Empty;

                        if (ServiceIsExisted(LicenseService_NAME))
                        {
                            LicenseProgramExe = SIRegEditor.GetRegistryKey("HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\Services\\EVMETORLicenseService", "ImagePath", string.Empty);
                        }

                        if (!string.IsNullOrWhiteSpace(LicenseProgramExe))
                        {
                            localVersion = "1.0.0.0";

                            try
                            {
                                LicenseProgramExe = LicenseProgramExe.Trim('"');
                                licenseWorkPath = new FileInfo(LicenseProgramExe).DirectoryName;

                                if (File.Exists(LicenseProgramExe))
                                {
                                    var versionInfo = FileVersionInfo.GetVersionInfo(LicenseProgramExe);
                                    localVersion = string.Format("{0}.{1}.{2}.{3}", versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
                                }
                            }
                            catch { }
                        }
                        // No install folder means the license service is not installed, so the
                        // check is marked done rather than retried every 10 minutes.
                        if (string.IsNullOrWhiteSpace(licenseWorkPath))
                        {
                            //许可服务未安装则停止检测
                            isUpdateLicense = true;
                        }
                        else
                        {
                            GLog.WriteLog("许可服务新版本在线更新检测(" + licenseWorkPath + ")");

                            if (File.Exists(updateZip))
                            {
                                try
                                {
                                    if (Directory.Exists(unzipPath))
                                    {
                                        Directory.Delete(unzipPath, true);
                                    }
                                    FastZip unZip = new FastZip();
                                    unZip.ExtractZip(updateZip, unzipPath, "");
                                    string newVersion = string.Empty;
                                    string NewLicenseServerExe = Path.Combine(unzipPath, LicenseService_Server_EXE);
                                    if (File.Exists(NewLicenseServerExe))
                                    {
                                        var versionInfo = FileVersionInfo.GetVersionInfo(NewLicenseServerExe);
                                        newVersion = string.Format("{0}.{1}.{2}.{3}", versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
                                        if (CompareVersion(newVersion, localVersion))
                                        {
                                            localVersion = newVersion;
                                        }
                                        else
                                        {
                                            File.Delete(updateZip);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    GLog.WriteLog("许可服务在线更新，获取已缓存文件的版本异常：" + ex.Message);
                                }
                            }

                            // The reply format is the same as for the soft-key query; only the
                            // flag differs.
                            var content = GetRemoteVersion(UPDATE_BSLICENSE, TerminalCode);

                            var items = content.Split(new char[] { '\n' });
                            if (items.Length >= 3)
                            {
                                onlineVersion = items[0].Trim();
                                GLog.WriteLog("许可服务 本地版本信息：" + localVersion);
                                GLog.WriteLog("许可服务 新的版本信息：" + items[0].Trim());
                            }

                            // The old zip is removed before the download, and DownloadFile writes
                            // the new package to the same path.
                            if (CompareVersion(onlineVersion, localVersion))
                            {
                                if (File.Exists(updateZip))
                                {
                                    File.Delete(updateZip);
                                }
                                // License packages come from /ZipFile/ on both hosts.
                                isCheckOkSoftkey = DownloadFile(PlatformFileUrl6 + "/ZipFile/", items[1].Trim(), updateZip);
                                if (!isCheckOkSoftkey)
                                {
                                    //当6号地址下载失败时，尝试5号地址
                                    isCheckOkSoftkey = DownloadFile(PlatformFileUrl5 + "/ZipFile/", items[1].Trim(), updateZip);
                                }
                                if (!mIsWorking)
                                {
                                    break;
                                }
                            }
                            // Any valid reply ends the license check for this cycle, even when the
                            // download failed; the retry comes after the nightly reset.
                            if (!string.IsNullOrWhiteSpace(onlineVersion))
                            {
                                isUpdateLicense = true;
                            }

                            if (File.Exists(updateZip))
                            {
                                // Installing stops the license service, so it runs only in test
                                // mode or from hour 0 to 4. Otherwise the zip stays cached for a
                                // later pass or for the next service start.
                                if (mIsTest || (DateTime.Now.Hour >= 0 && DateTime.Now.Hour <= 4))
                                {
                                    UpdateLicenseService(licenseWorkPath, updateZip, unzipPath);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    GLog.WriteLog("自动更新服务 异常：" + ex.ToString());
                }
                #endregion

                //检测完成或已过凌晨5点，休眠到次日凌晨再检测
                if ((isUpdateSoftkey && isUpdateLicense) || DateTime.Now.Hour > 5)
                {
                    isUpdateSoftkey = false;
                    isUpdateLicense = false;
                    var random = new Random();
                    // random.Next(100) % 6 gives an offset from 0 to 5 hours, which spreads
                    // machines over the early-hours window.
                    int sleepHour = random.Next(100) % 6;

                    sleepHour = random.Next(100) % 6;
                    sleepHour = random.Next(100) % 6;
                    sleepHour = random.Next(100) % 6;
                    sleepHour = random.Next(100) % 6;
                    
                    // Sleeps until the next midnight plus the offset. At hour 6 with offset 3 it
                    // sleeps 24 - 6 + 3 = 21 hours and wakes at 03:00.
                    sleepHour = 24 - DateTime.Now.Hour + sleepHour;
                    if (mIsTest)
                    {
                        GLog.WriteLog("自动更新服务 " + sleepHour + " 小时后检测....");
                    }
                    try
                    {
                        // At most 29 hours, which is 104,400,000 ms and fits in an int.
                        Thread.Sleep(3600 * 1000 * sleepHour);
                    }
                    catch { }
                    // Skips the 10-minute sleep below, so the checks run as soon as the long sleep
                    // ends or is interrupted.
                    continue;
                }
                // Pending checks before 06:00 are retried every 10 minutes.
                try
                {
                    //10分钟再查
                    Thread.Sleep(1000 * 60 * 10);
                }
                catch { }
            }
            // The last step of the worker; OnStop keeps interrupting until it sees this flag.
            mThreadStoped = true;
            GLog.WriteLog("自动更新服务 结束\r\n");
        }

        /// <summary>
        /// 执行卸载许可服务和关联服务，然后更新许可服务，并启动卸载的许可服务
        /// </summary>
        /// <param name="LicenseWorkPath">许可服务安装路径</param>
        /// <param name="updateZip">核心服务更新包路径</param>
        /// <param name="unzipPath">核心服务更新包解压路径</param>
        private void UpdateLicenseService(string LicenseWorkPath, string updateZip, string unzipPath)
        {
            // Extracts again from the zip so the folder holds only this package. The install goes
            // ahead only if both the configuration program and the service executable are present.
            if (Directory.Exists(unzipPath))
            {
                Directory.Delete(unzipPath, true);
            }
            FastZip unZip = new FastZip();
            unZip.ExtractZip(updateZip, unzipPath, "");
            if (File.Exists(Path.Combine(unzipPath, LicenseService_Config_EXE)) && File.Exists(Path.Combine(unzipPath, LicenseService_Server_EXE)))
            {
                // BackupLicenseFile stops the service, kills its processes and moves its
                // executables and DLLs into Backup. The new files are moved in only if that
                // returns true.
                if (BackupLicenseFile(LicenseWorkPath))
                {
                    try
                    {
                        #region 更新
                        // Moving the zip into the install folder consumes the cached copy, so
                        // neither startup nor the next pass installs it again; File.Delete does
                        // not throw when that file is missing.
                        File.Delete(Path.Combine(LicenseWorkPath, "LicenseServiceUpdate.zip"));
                        File.Move(updateZip, Path.Combine(LicenseWorkPath, "LicenseServiceUpdate.zip"));
                        var di = new DirectoryInfo(unzipPath);
                        var files = di.GetFiles("*.*");
                        // Only top-level files are moved, and File.Move throws when a file of that
                        // name already exists in the install folder, which sends control to the
                        // restore branch.
                        foreach (var file in files)
                        {
                            GLog.WriteLog("许可服务 更新： " + Path.Combine(LicenseWorkPath, file.Name));
                            File.Move(Path.Combine(unzipPath, file.Name), Path.Combine(LicenseWorkPath, file.Name));
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        GLog.WriteLog("许可服务备份 异常" + ex.ToString());
                        //更新失败，还原备份的文件
                        try
                        {
                            // Copies the backed-up files back over the folder, overwriting any new
                            // files already moved in.
                            foreach (var file in new DirectoryInfo(Path.Combine(LicenseWorkPath, "Backup")).GetFiles("*.*"))
                            {
                                file.CopyTo(Path.Combine(LicenseWorkPath, file.Name), true);
                            }
                        }
                        catch { }
                    }
                }
                // The service is started whenever the package had both executables, including
                // after a failed backup or a restore.
                if (ServiceIsExisted(LicenseService_NAME))
                {
                    if (!ServiceIsRunning(LicenseService_NAME))
                    {
                        if (ServiceStart(LicenseService_NAME))
                        {
                            GLog.WriteLog("已开启许可服务");
                        }
                    }
                }
            }
        }

        /// <summary>
        ///  获取加密锁终端码
        /// </summary>
        private string GetSoftKeyHostCode()
        {
            // Asks the local soft-key server on mServerPort for the terminal code that is sent
            // with each version query.
            string urlStr = "http://127.0.0.1:" + mServerPort + "/Actions/SoftKeyHostCode";

            string result = string.Empty;
            // A fixed JSON envelope with an empty Content; only the address and method differ from
            // a normal request.
            string request = "{";
            request += "\"Version\":\"1.0.0.0\",";
            request += "\"Code\":\"\",";
            request += "\"Data\":{\"Content\":\"\"}";
            request += "}";
            try
            {
                WebRequest webRequest = WebRequest.Create(urlStr);
                webRequest.Timeout = 10000;
                webRequest.Method = "Post";
                webRequest.ContentType = "application/json;charset=utf-8";
                // The length in characters equals the byte count only because this fixed body is
                // plain ASCII.
                webRequest.ContentLength = request.Length;
                using (StreamWriter requestWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    //把信息写到请求流对象里
                    requestWriter.Write(request);
                    requestWriter.Flush();

                    //读取应答消息
                    WebResponse webResponse = webRequest.GetResponse();
                    using (Stream streamResponse = webResponse.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(streamResponse, Encoding.UTF8))
                        {
                            result = reader.ReadToEnd();
                        }
                    }
                }

                try
                {
                    // A reply with Code 0 gives the terminal code in Data.Content. Anything else,
                    // or unparsable JSON, falls through to an empty result.
                    var resp = this.JSONStringToObject<Response<Default>>(result);
                    if (resp.Code == 0)
                    {
                        return resp.Data.Content;
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                GLog.WriteLog("请求 " + urlStr + " 失败：" + ex.Message);
            }
            // Empty means "no code yet"; UpdateWork asks again on the next pass.
            return string.Empty;
        }

        /// <summary>
        ///  软锁服务更新服务器特殊判断.无返回结果为失败，成功返回内容格式为：版本号\n服务器安装包文件名\n昨日更新版本号.
        ///  服务器安装包文件名为全路径，存在空格则将这个文件名用双引号引住 
        /// </summary>
        private string GetRemoteVersion(string updateFlag, string terminalCode)
        {
            #region 软锁服务 -- 最终形态
            HttpWebRequest webRequest = null;
            // Tells the server the OS bitness so it can pick a matching package.
            string platform = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            //请求
            string urlStr = string.Empty;
            string result = string.Empty;
            string request = "{";
            request += "\"Version\":\"1.0.0.0\",";
            request += "\"Code\":\"" + platform + "\",";
            // The flag and terminal code are put into the JSON text as they are, so both are
            // expected to contain no quotes.
            request += "\"Data\":{\"Content\":\"" + updateFlag + "\",\"TerminalCode\":\"" + terminalCode + "\"}";
            request += "}";
            try
            {
                // The JSON is Base64-encoded and then URL-encoded into the parm query value,
                // because Base64 text can contain '+', '/' and '=', which UrlEncode escapes.
                request = Convert.ToBase64String(Encoding.UTF8.GetBytes(request));
                urlStr = PlatformFileUrl5 + "/api/Values/NewVersion?parm=" + System.Web.HttpUtility.UrlEncode(request);
                #region 请求版本更新API
                GLog.WriteLog("请求： " + urlStr);
                webRequest = WebRequest.Create(urlStr) as HttpWebRequest;
                webRequest.Method = "GET";
                webRequest.Timeout = 15000;
                webRequest.ContentLength = 0;
                // Caching is turned off so every pass sees the server's current version.
                webRequest.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                // A configured proxy is used for both version queries and downloads; a proxy
                // string that WebProxy cannot parse is ignored.
                if (!string.IsNullOrEmpty(mProxyServer))
                {
                    try
                    {
                        WebProxy proxy = new WebProxy(mProxyServer);
                        webRequest.Proxy = proxy;
                    }
                    catch { }
                }
                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    using (Stream streamResponse = webResponse.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(streamResponse, Encoding.UTF8))
                        {
                            result = reader.ReadToEnd();
                        }
                    }
                }
                if (mIsTest)
                {
                    GLog.WriteLog("返回： " + result);
                }
                // Code 0 returns Data.Content, the three-line version text. Any other code, or an
                // exception, returns empty, which callers treat as "no update information".
                var resp = this.JSONStringToObject<Response<Default>>(result);
                if (resp.Code == 0)
                {
                    return resp.Data.Content;
                }

                #endregion
            }
            catch (Exception ex)
            {
                // Aborting releases the connection before the error is logged.
                try
                {
                    if (webRequest != null)
                    {
                        webRequest.Abort();
                    }
                }
                catch { }
                GLog.WriteLog("请求 " + urlStr + " 失败：" + ex.Message);
            }
            #endregion

            return string.Empty;
        }

        /// <summary>
        ///     对比版本大小
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns>结果： v1 > v2 返回 true；其他返回false</returns>
        private bool CompareVersion(string v1, string v2)
        {
            var items1 = v1.Split(new char[] { '.' });
            var items2 = v2.Split(new char[] { '.' });
            if (items1.Length == 4)
            {
                // A v2 with fewer than four parts, such as an empty string that splits into one
                // part, counts as older, so an unknown local version always loses.
                if (items2.Length < 4)
                {
                    return true;
                }
                else
                {
                    bool retValue = false;
                    for (int i = 0; i < 4; i++)
                    {
                        // Non-numeric parts parse to 0 through IntParse, and only the first four
                        // parts of v2 are compared.
                        if (IntParse(items1[i]) > IntParse(items2[i]))
                        {
                            retValue = true;
                            break;
                        }
                        else if (IntParse(items1[i]) < IntParse(items2[i]))
                        {
                            break;
                        }
                    }
                    return retValue;
                }
            }
            return false;
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="url">下载服务器地址</param>
        /// <param name="WebFileName">下载服务器的文件名称，存在空格则用双引号引住.</param>
        /// <param name="updateZip"></param>
        /// <returns></returns>
        private bool DownloadFile(string url, string WebFileName, string updateZip)
        {
            try
            {
                // WebFileName is appended to the base URL as given.
                string downUrl = url + WebFileName;
                GLog.WriteLog("开始下载:" + downUrl);
                WebRequest request = WebRequest.Create(downUrl);
                if (!string.IsNullOrEmpty(mProxyServer))
                {
                    try
                    {
                        WebProxy proxy = new WebProxy(mProxyServer);
                        request.Proxy = proxy;
                    }
                    catch { }
                }
                request.Method = "Get";
                // The 45-minute timeout allows large packages on slow links.
                request.Timeout = 1000 * 60 * 45;
                WebResponse response = request.GetResponse();
                using (Stream resultStream = response.GetResponseStream())
                {
                    string upgradePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Upgrade");
                    // The temporary file goes into the Upgrade folder and is named from
                    // WebFileName, so the target path is never half written.
                    string tmpZip = Path.Combine(upgradePath, WebFileName + ".tmp");
                    if (File.Exists(tmpZip))
                    {
                        File.Delete(tmpZip);
                    }
                    using (FileStream Tmpfs = File.Create(tmpZip))
                    {
                        byte[] nbytes = new byte[1024 * 8];
                        int nReadSize = 0;
                        // Copies in 8 KB chunks and stops early when the service is stopping.
                        while ((nReadSize = resultStream.Read(nbytes, 0, nbytes.Length)) > 0)
                        {
                            if (!mIsWorking)
                            {
                                break;
                            }
                            Tmpfs.Write(nbytes, 0, nReadSize);
                        }
                    }
                    // The old target is removed before the temporary file is moved, because
                    // File.Move does not overwrite.
                    if (File.Exists(updateZip))
                    {
                        File.Delete(updateZip);
                    }
                    // A stopped download is discarded, so a partial package never reaches the
                    // target path.
                    if (mIsWorking)
                    {
                        File.Move(tmpZip, updateZip);
                    }
                    else
                    {
                        File.Delete(tmpZip);
                    }
                }
                GLog.WriteLog("下载完成.");
                // Also returns true after a stop cut the download short; callers check mIsWorking
                // right after the call.
                return true;
            }
            catch (Exception ex)
            {
                GLog.WriteLog("下载失败:" + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// 备份核心服务，停止核心服务
        /// </summary>
        private void BackupFile()
        {
            string CurrentPath = System.AppDomain.CurrentDomain.BaseDirectory;
            string ServerExePath = Path.Combine(CurrentPath, SOFTKEY_SERVER_EXE);
            string KeyExePath = Path.Combine(CurrentPath, SOFTKEY_SERVICE_EXE);


            // Backup is emptied each time, so it holds only the files replaced by the latest
            // update.
            string backupPath = Path.Combine(CurrentPath, "Upgrade\\Backup");
            if (Directory.Exists(backupPath))
            {
                Directory.Delete(backupPath, true);
            }
            Directory.CreateDirectory(backupPath);

            // The x86 and x64 subfolders must exist because LibRequest.dll is moved into them
            // below, and File.Move does not create folders.
            string addPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Upgrade\\Backup\\x86");
            if (!Directory.Exists(addPath))
            {
                Directory.CreateDirectory(addPath);
            }
            addPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Upgrade\\Backup\\x64");
            if (!Directory.Exists(addPath))
            {
                Directory.CreateDirectory(addPath);
            }

            // Stops the service first so that, usually, only helper processes remain to be killed.
            StopService();

            #region 中断所有相关进程(其他软件加载了SoftKeyInterface.dll需要获得操作文件的权限不必中断.另外当更新服务故障时也会影响到其他软件)
            List<NativeMethods.MODULEENTRY32> processList = new List<NativeMethods.MODULEENTRY32>();
            // Walks a process snapshot. For each process it takes a module snapshot and compares
            // the first module's path, which is the process's own executable.
            IntPtr hProcessSnap = NativeMethods.CreateToolhelp32Snapshot(0x00000002, 0);
            if ((int)hProcessSnap > 0)
            {
                NativeMethods.PROCESSENTRY32 pe = new NativeMethods.PROCESSENTRY32();
                pe.dwSize = (uint)Marshal.SizeOf(pe);
                bool bMore = NativeMethods.Process32First(hProcessSnap, ref pe);
                while (bMore)
                {
                    IntPtr hModuleSnap = NativeMethods.CreateToolhelp32Snapshot(0x00000008, pe.th32ProcessID);
                    if ((int)hModuleSnap > 0)
                    {
                        NativeMethods.MODULEENTRY32 me32 = new NativeMethods.MODULEENTRY32();
                        me32.dwSize = (uint)Marshal.SizeOf(me32);
                        if (NativeMethods.Module32First(hModuleSnap, ref me32))
                        {
                            // The match is on the full path in this folder, ignoring case, so
                            // copies of the same executables elsewhere are left running.
                            if (ServerExePath.Equals(me32.szExePath, StringComparison.CurrentCultureIgnoreCase) || KeyExePath.Equals(me32.szExePath, StringComparison.CurrentCultureIgnoreCase))
                            {
                                // Round-trips the entry through unmanaged memory to get a separate
                                // copy of the struct for the list.
                                IntPtr ptr = Marshal.AllocHGlobal((int)me32.dwSize);
                                Marshal.StructureToPtr(me32, ptr, true);
                                NativeMethods.MODULEENTRY32 lpProcess = (NativeMethods.MODULEENTRY32)Marshal.PtrToStructure(ptr, typeof(NativeMethods.MODULEENTRY32));
                                Marshal.FreeHGlobal(ptr);
                                processList.Add(lpProcess);  //将这个me32进程条目再次加入参数me32数组 
                            }
                        }
                        // Each module snapshot handle is closed inside the loop so handles do not
                        // pile up over many processes.
                        NativeMethods.CloseHandle(hModuleSnap); //所有权柄句柄 
                    }
                    bMore = NativeMethods.Process32Next(hProcessSnap, ref pe);
                }
                NativeMethods.CloseHandle(hProcessSnap);//在使用这个快照句柄之后，应该关闭它
            }
            // A process that has already exited or cannot be opened is logged and skipped.
            foreach (var process in processList)
            {
                GLog.WriteLog("中断进程: " + process.th32ProcessID + "  " + process.szExePath);
                try
                {
                    Process p = Process.GetProcessById((int)process.th32ProcessID);
                    p.Kill();
                }
                catch (Exception ex)
                {
                    GLog.WriteLog("WelviFen " + ex.ToString());
                }
            }
            try
            {
                // The 5-second wait gives killed processes time to release their file locks before
                // the moves below.
                Thread.Sleep(1000 * 5);
            }
            catch (Exception ex)
            {
                GLog.WriteLog("WelviFen " + ex.ToString());
            }
            #endregion

            //执行备份 当前目录下的文件备份


            try
            {
                #region 备份原来文件
                GLog.WriteLog("WelviFen 备份： " + KeyExePath);
                // The executables are moved, not copied, so they are out of the way before
                // DirectoryCopy writes the new ones. Server.exe.config is copied because
                // DirectoryCopy never overwrites it.
                File.Move(KeyExePath, Path.Combine(backupPath, SOFTKEY_SERVICE_EXE));
                GLog.WriteLog("WelviFen 备份： " + ServerExePath);
                File.Move(ServerExePath, Path.Combine(backupPath, SOFTKEY_SERVER_EXE));

                //备份配置文件
                string sourceFile = Path.Combine(CurrentPath, "Server.exe.config");
                if (File.Exists(sourceFile))
                {
                    File.Copy(sourceFile, Path.Combine(backupPath, "Server.exe.config"), true);
                }

                var di = new DirectoryInfo(CurrentPath);
                // Moves every top-level DLL except the zip library this service uses for
                // extraction. The per-file try lets one locked DLL fail without stopping the rest.
                var files = di.GetFiles("*.dll");
                foreach (var file in files)
                {
                    try
                    {
                        if (file.Name.Equals("ICSharpCode.SharpZipLib.dll", StringComparison.CurrentCultureIgnoreCase))
                        {
                            continue;
                        }
                        GLog.WriteLog("WelviFen 备份： " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file.Name));
                        File.Move(Path.Combine(CurrentPath, file.Name), Path.Combine(backupPath, file.Name));
                    }
                    catch (Exception ex)
                    {
                        GLog.WriteLog("WelviFen 异常" + ex.ToString());
                    }
                }

                // LibRequest.dll lives in the bitness subfolders, so it keeps the same relative
                // path under Backup.
                string LibRequest_x64_Path = "x64\\LibRequest.dll";
                if (File.Exists(Path.Combine(CurrentPath, LibRequest_x64_Path)))
                {
                    GLog.WriteLog("WelviFen 备份： " + Path.Combine(CurrentPath, LibRequest_x64_Path));
                    File.Move(Path.Combine(CurrentPath, LibRequest_x64_Path), Path.Combine(backupPath, LibRequest_x64_Path));
                }
                string LibRequest_x86_Path = "x86\\LibRequest.dll";
                if (File.Exists(Path.Combine(CurrentPath, LibRequest_x86_Path)))
                {
                    GLog.WriteLog("WelviFen 备份： " + Path.Combine(CurrentPath, LibRequest_x86_Path));
                    File.Move(Path.Combine(CurrentPath, LibRequest_x86_Path), Path.Combine(backupPath, LibRequest_x86_Path));
                }
                #endregion
            }
            catch (Exception ex)
            {
                // A failed move is only logged, and BackupFile returns nothing, so the caller
                // copies the new files regardless.
                GLog.WriteLog("WelviFen 异常" + ex.ToString());
            }
        }

        /// <summary>
        /// 备份许可服务，停止许可服务，备份文件
        /// </summary>
        /// <param name="workPath">许可服务安装路径</param>
        /// <returns>true备份成功，false备份失败</returns>
        private bool BackupLicenseFile(string workPath)
        {
            string ConfigExePath = Path.Combine(workPath, LicenseService_Config_EXE);
            string ServerExePath = Path.Combine(workPath, LicenseService_Server_EXE);

            // Backup sits inside the license install folder. UpdateLicenseService restores from
            // there, and the rollback below reads from there.
            string backupPath = Path.Combine(workPath, "Backup");
            try
            {
                if (Directory.Exists(backupPath))
                {
                    Directory.Delete(backupPath, true);
                }
                Directory.CreateDirectory(backupPath);
            }
            catch (Exception ex)
            {
                GLog.WriteLog("备份许可服务异常：" + ex.ToString());
            }
            try
            {
                // A stop that fails is logged, and the process kill below still runs.
                GLog.WriteLog("准备停止许可服务: " + LicenseService_NAME);
                if (ServiceIsExisted(LicenseService_NAME))
                {
                    if (ServiceIsRunning(LicenseService_NAME))
                    {
                        ServiceStop(LicenseService_NAME);
                        GLog.WriteLog("完成停止许可服务: " + LicenseService_NAME);
                    }
                }
            }
            catch (Exception ex)
            {
                GLog.WriteLog("停止许可服务异常" + ex.ToString());
            }
            try
            {
                //等待本身和关联进程（克隆盘服务）停止
                Thread.Sleep(1000 * 5);
            }
            catch { }

            #region 中断许可服务相关进程
            List<NativeMethods.MODULEENTRY32> processList = new List<NativeMethods.MODULEENTRY32>();
            IntPtr hProcessSnap = NativeMethods.CreateToolhelp32Snapshot(0x00000002, 0);
            if ((int)hProcessSnap > 0)
            {
                NativeMethods.PROCESSENTRY32 pe = new NativeMethods.PROCESSENTRY32();
                pe.dwSize = (uint)Marshal.SizeOf(pe);
                bool bMore = NativeMethods.Process32First(hProcessSnap, ref pe);
                while (bMore)
                {
                    IntPtr hModuleSnap = NativeMethods.CreateToolhelp32Snapshot(0x00000008, pe.th32ProcessID);
                    if ((int)hModuleSnap > 0)
                    {
                        NativeMethods.MODULEENTRY32 me32 = new NativeMethods.MODULEENTRY32();
                        me32.dwSize = (uint)Marshal.SizeOf(me32);
                        if (NativeMethods.Module32First(hModuleSnap, ref me32))
                        {
                            // Matches processes by the full path of either license executable in
                            // the install folder.
                            if (ConfigExePath.Equals(me32.szExePath, StringComparison.CurrentCultureIgnoreCase) || ServerExePath.Equals(me32.szExePath, StringComparison.CurrentCultureIgnoreCase))
                            {
                                IntPtr ptr = Marshal.AllocHGlobal((int)me32.dwSize);
                                Marshal.StructureToPtr(me32, ptr, true);
                                NativeMethods.MODULEENTRY32 lpProcess = (NativeMethods.MODULEENTRY32)Marshal.PtrToStructure(ptr, typeof(NativeMethods.MODULEENTRY32));
                                Marshal.FreeHGlobal(ptr);
                                processList.Add(lpProcess);  //将这个me32进程条目再次加入参数me32数组 
                            }
                        }
                        NativeMethods.CloseHandle(hModuleSnap); //所有权柄句柄 
                    }
                    bMore = NativeMethods.Process32Next(hProcessSnap, ref pe);
                }
                NativeMethods.CloseHandle(hProcessSnap);//在使用这个快照句柄之后，应该关闭它
            }
            foreach (var process in processList)
            {
                GLog.WriteLog("中断进程: " + process.th32ProcessID + "  " + process.szExePath);
                try
                {
                    Process p = Process.GetProcessById((int)process.th32ProcessID);
                    p.Kill();
                }
                catch (Exception ex)
                {
                    GLog.WriteLog("WelviFen " + ex.ToString());
                }
            }
            try
            {
                // A shorter 3-second wait lets killed processes release files before the moves.
                Thread.Sleep(1000 * 3);
            }
            catch { }
            #endregion

            try
            {
                #region 备份

                GLog.WriteLog("许可服务 备份： " + ServerExePath);
                // The executables and top-level DLLs are moved out, leaving those names free for
                // the new files.
                File.Move(ServerExePath, Path.Combine(backupPath, LicenseService_Server_EXE));
                GLog.WriteLog("许可服务 备份： " + ConfigExePath);
                File.Move(ConfigExePath, Path.Combine(backupPath, LicenseService_Config_EXE));
                var di = new DirectoryInfo(workPath);

                var files = di.GetFiles("*.dll");
                foreach (var file in files)
                {
                    GLog.WriteLog("许可服务 备份： " + Path.Combine(workPath, file.Name));
                    File.Move(Path.Combine(workPath, file.Name), Path.Combine(backupPath, file.Name));
                }
                #endregion

                // True only when every move succeeded; UpdateLicenseService installs only in that
                // case.
                return true;
            }
            catch (Exception ex)
            {
                GLog.WriteLog("备份许可服务异常：" + ex.ToString());
            }

            #region 已经备份成功的文件还原
            // After a failed move, files already in Backup are moved back so the install folder is
            // whole again.
            try
            {
                var newDir = new DirectoryInfo(backupPath);
                var files = newDir.GetFiles("*.*");
                foreach (var file in files)
                {
                    File.Move(Path.Combine(backupPath, file.Name), Path.Combine(workPath, file.Name));
                }
            }
            catch { }
            #endregion
            return false;
        }

        #region 服务维护(用于安装时安装在线版核心服务：这些服务会主动安装,需要检查)
        /// <summary>
        /// 判断服务是否已经存在
        /// </summary>
        /// <param name="serviceName">服务名称</param>
        /// <returns>true = 存在</returns>
        public static bool ServiceIsExisted(string serviceName)
        {
            //将系统中现有的服务保存到services
            System.ServiceProcess.ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();
            // Looks up the service by exact, case-sensitive ServiceName among all installed
            // services.
            bool isExist = services.Any(s => s.ServiceName == serviceName);
            return isExist;
        }

        /// <summary>
        /// 启动Windows服务
        /// </summary>
        /// <param name="serviceName">服务名称</param>
        /// <returns></returns>
        public static bool ServiceStart(string serviceName)
        {
            // Returns false when the service is already running or starting, so callers log
            // "started" only after a real start.
            ServiceController service = new ServiceController(serviceName);
            if (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.StartPending)
            {
                //前提是启动的这个服务能启动，如果不能启动，还是会抛异常Win32Exception,已捕获；30秒内未运行则抛异常TimeoutException
                service.Start();
                // WaitForStatus throws a TimeoutException after 30 seconds. This method does not
                // catch it, so callers must.
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                if (service.Status == ServiceControllerStatus.Running)
                {
                    service.Close();
                    return true;
                }
            }
            service.Close();
            return false;
        }

        /// <summary>
        ///  停止Windows服务，并且等待状态改变
        /// </summary>
        /// <param name="serviceName">服务名称</param>
        /// <returns></returns>
        public static bool ServiceStop(string serviceName)
        {
            // Only a running service is stopped; any other state is returned as it is.
            ServiceController service = new ServiceController(serviceName);
            //当前服务状态为运行
            if (service.Status == ServiceControllerStatus.Running)
            {
                //停止服务
                service.Stop();
                // Waits with no timeout, so a service that hangs while stopping blocks the caller.
                service.WaitForStatus(ServiceControllerStatus.Stopped);
            }
            //如果服务状态改变则返回true，否则为false
            bool ret = (service.Status == ServiceControllerStatus.Stopped);
            service.Close();
            return ret;
        }

        public static bool ServiceIsRunning(string serviceName)
        {
            bool ret = false;
            ServiceController service = new ServiceController(serviceName);
            // ServiceController throws for a service that is not installed, so callers check
            // ServiceIsExisted first.
            if (service.Status == ServiceControllerStatus.Running)
            {
                ret = true;
            }
            service.Close();
            return ret;
        }


        /// <summary>
        /// Runs the installer classes in the given assembly through AssemblyInstaller, Install and
        /// then Commit with a cleared state dictionary. Any failure is rethrown as a new Exception
        /// that keeps only the message.
        /// </summary>
        public void InstallService(IDictionary stateSaver, string filepath)
        {
            try
            {
                AssemblyInstaller Installer = new AssemblyInstaller();
                Installer.UseNewContext = true;
                Installer.Path = filepath;
                //清空存储内存
                stateSaver.Clear();

                Installer.Install(stateSaver);
                Installer.Commit(stateSaver);
                Installer.Dispose();

                GLog.WriteLog("WelviFen 完成安装服务: " + SOFTKEY_SERVICE_NAME);
            }
            catch (Exception ex)
            {
                throw new Exception("安装加密锁服务失败:\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Uninstalls the services defined in the given assembly; failures are rethrown with only
        /// the message kept.
        /// </summary>
        public void UnInstallService(string filepath)
        {
            try
            {
                AssemblyInstaller Installer = new AssemblyInstaller();
                Installer.UseNewContext = true;
                Installer.Path = filepath;
                Installer.Uninstall(null);
                Installer.Dispose();
            }
            catch (Exception ex)
            {
                throw new Exception("卸载服务失败:" + ex.Message);
            }
        }

        /// <summary>
        /// Registers the soft-key service from the freshly copied executable if it is not
        /// registered, then starts it if it is not running. Errors are logged, not thrown.
        /// </summary>
        private void StartService()
        {
            try
            {
                if (!ServiceIsExisted(SOFTKEY_SERVICE_NAME))
                {
                    //安装加密锁服务
                    IDictionary stateSaver = new Hashtable();
                    string serviceExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SOFTKEY_SERVICE_EXE);
                    if (File.Exists(serviceExePath))
                    {
                        //安装服务
                        InstallService(stateSaver, serviceExePath);
                    }
                }
                if (ServiceIsExisted(SOFTKEY_SERVICE_NAME))
                {
                    if (!ServiceIsRunning(SOFTKEY_SERVICE_NAME))
                    {
                        if (ServiceStart(SOFTKEY_SERVICE_NAME))
                        {
                            GLog.WriteLog("WelviFen 开启服务: " + SOFTKEY_SERVICE_NAME);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GLog.WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// Stops the soft-key service only when it is registered and running; errors are logged.
        /// </summary>
        private void StopService()
        {
            try
            {
                GLog.WriteLog("准备停止软锁服务: " + SOFTKEY_SERVICE_NAME);
                if (ServiceIsExisted(SOFTKEY_SERVICE_NAME))
                {
                    if (ServiceIsRunning(SOFTKEY_SERVICE_NAME))
                    {
                        ServiceStop(SOFTKEY_SERVICE_NAME);
                        GLog.WriteLog("完成停止软锁服务: " + SOFTKEY_SERVICE_NAME);
                    }
                }
            }
            catch (Exception ex)
            {
                GLog.WriteLog(ex.ToString());
            }
        }
        #endregion

        #region 文件夹拷贝工具类


        //在dirName, 拷贝所有的子目录到 destDirName.
        private void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite, bool yunguanjia)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            // A missing source throws, which UpdateWork's soft-key block catches and logs.
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("目录不存在：" + sourceDirName);
            }
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }
            // Subfolders are listed before any copying; files copied into destDirName do not
            // change that list.
            DirectoryInfo[] dirs = dir.GetDirectories();
            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // The zip library is copied only when yunguanjia is true. Recursive calls pass
                // false, so it is skipped in every subfolder.
                if (file.Name.Equals("ICSharpCode.SharpZipLib.dll", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (!yunguanjia)
                    {
                        continue;
                    }
                }
                else if (file.Name.Equals("WelviFen.exe", StringComparison.CurrentCultureIgnoreCase))
                {
                    // WelviFen.exe and Server.exe.config are never copied, so the running
                    // service's executable and the local server configuration stay in place.
                    continue;
                }
                else if (file.Name.Equals("Server.exe.config", StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }
                GLog.WriteLog("WelviFen 复制： " + file.FullName + "  ==> " + temppath);
                // With overwrite false, an existing file makes CopyTo throw and stops the copy.
                file.CopyTo(temppath, overwrite);
            }

            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    // A YunGuanJiaInstaller folder is skipped at every level.
                    if (subdir.Name.Equals("YunGuanJiaInstaller", StringComparison.CurrentCultureIgnoreCase))
                    {
                        continue;
                    }
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs, overwrite, false);
                }
            }
        }
        #endregion

        #region 工具类

        /// <summary>
        /// Returns 0 for null, empty or non-numeric text, which the callers treat as "too low" or
        /// as a version part of 0.
        /// </summary>
        private int IntParse(string str)
        {
            int result = 0;
            int.TryParse(str, out result);
            return result;
        }

        public string GetConfigValue(string keyName, string defaultValue)
        {
            string result = defaultValue;
            try
            {
                // Reads appSettings from Server.exe's configuration file. Keys match after
                // trimming and ignoring case, and any error returns defaultValue.
                Configuration config = ConfigurationManager.OpenExeConfiguration(AppDomain.CurrentDomain.BaseDirectory + "\\Server.exe");
                string[] keyList = config.AppSettings.Settings.AllKeys;
                foreach (string key in keyList)
                {
                    if (key.Trim().Equals(keyName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        result = config.AppSettings.Settings[key].Value;
                        return result;
                    }
                }
            }
            catch
            { }
            return result;
        }

        private string ObjectToJSONString(object jsonObject)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The serializer is built for the runtime type, so derived types serialize their
                // own data contracts.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(jsonObject.GetType());
                serializer.WriteObject(ms, jsonObject);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private T JSONStringToObject<T>(string jsonString)
        {
            // Throws on malformed JSON; every caller wraps the call in a try.
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(ms);
            }
        }

        #endregion

        #region Windows 服务安装程序生成的代码
        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes designer components only when called from Dispose(), not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // ServiceUpdate
            // 
            this.ServiceName = "WelviFen";
        }

        #endregion

        #endregion


    }
}
