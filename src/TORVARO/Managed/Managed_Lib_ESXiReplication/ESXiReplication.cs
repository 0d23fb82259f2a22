/*
 * Copies a virtual machine from one ESXi host to another and later brings the copy up to date. The
 * caller first calls ConnectToSourceServer and ConnectToDestinationServer, which keep each host's
 * VimService session, service content and credentials in fields. Replicate then copies the VM's
 * configuration file over HTTP and registers it on the destination. It snapshots the source and
 * copies each disk block by block through vixDisk, and can write an incremental context to
 * unmanaged memory. Increment reads that context back, snapshots the source, asks the host which
 * disk areas changed since each stored changeId, copies only those areas through
 * ApplyDiskChangeInfo, and writes the new change ids back into the same context. The datacenter
 * and datastore fields are filled again by each Replicate or Increment call and then read by the
 * helper methods.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Services;
using Vim25Api;

namespace Managed
{
    /// <summary>
    /// Keeps two parallel sets of state, one for the source host and one for the destination host.
    /// Replicate and Increment both fill the datacenter and datastore fields before they use them,
    /// so a single instance can serve several calls in a row once both hosts are connected.
    /// </summary>
    public class ESXiReplication
    {
        // переменные для хранения информации об исходном ESX-хосте
        protected string _srcLogin = "";
        /// <summary>
        /// Stored only after a successful ConnectToSourceServer, unless the property sets it. The
        /// copy step reuses it three ways: as the HTTP credential for downloading the config file,
        /// as the VixDiskLib user credential, and for the repeated Login calls.
        /// </summary>
        protected string _srcPassword = "";
        protected string _srcIp = "";

        /// <summary>
        /// The SOAP client for the source host. Its CookieContainer holds the session cookie that
        /// Login returns, so every later call on this object runs in that logged-in session.
        /// </summary>
        protected VimService _srcService;
        /// <summary>
        /// Comes from RetrieveServiceContent. It supplies the sessionManager used for each Login
        /// and is passed to every CESXiUtils.GetProperties and WaitForTaskCompletion call on the
        /// source side.
        /// </summary>
        protected ServiceContent _srcServiceContent;
        /// <summary>
        /// Set to true only at the end of a successful ConnectToSourceServer and never reset in
        /// this class. Replicate and Increment return false at once unless both this flag and
        /// _dstConnected are true.
        /// </summary>
        protected bool _srcConnected;
        // используется для доступа к HTTP-ресурсам хоста
        protected string _srcUrl = "";

        // используются для указания местоположения машины на левом ESX-хосте
        protected ManagedObjectReference _srcDatacenter;
        /// <summary>
        /// Filled from the source VM's parent chain by Replicate and Increment. It becomes the
        /// dcPath parameter of the HTTP file URL and of the VixDiskLib vmxSpec.
        /// </summary>
        protected string _srcDatacenterName = "";
        /// <summary>
        /// The source datastore reference found for the VM. Replicate takes it from
        /// storage.perDatastoreUsage and Increment takes it from the datastore property.
        /// </summary>
        protected ManagedObjectReference _srcDatastore;
        /// <summary>
        /// Used as the dsName parameter in the HTTP and vmxSpec strings, and as the bracketed
        /// prefix in "[name] path" strings inside ApplyDiskChangeInfo.
        /// </summary>
        protected string _srcDatastoreName = "";

        // переменные для хранения информации о целевом ESX-хосте
        protected string _dstLogin = "";
        protected string _dstPassword = "";
        protected string _dstIp = "";

        /// <summary>
        /// The SOAP client for the destination host, with its own cookie container and session,
        /// independent of _srcService.
        /// </summary>
        protected VimService _dstService;
        /// <summary>
        /// The destination service content. Its sessionManager is used for re-logins, its
        /// rootFolder for datacenter lookup, and its virtualDiskManager for creating the new disks.
        /// </summary>
        protected ServiceContent _dstServiceContent;
        /// <summary>
        /// Set only by a successful ConnectToDestinationServer and checked together with
        /// _srcConnected.
        /// </summary>
        protected bool _dstConnected;
        // используется для доступа к HTTP-ресурсам хоста
        protected string _dstUrl = "";

        // используются для указания местоположения машины на правом ESX-хосте
        protected ManagedObjectReference _dstDatacenter;
        /// <summary>
        /// The name of the chosen destination datacenter. It is either the caller's
        /// dstDatacenterName or a copy of the source datacenter name, and it forms the dcPath of
        /// destination URLs.
        /// </summary>
        protected string _dstDatacenterName = "";
        /// <summary>
        /// The destination datastore that receives the config file and the disks.
        /// DatastoreDeleteFolder works on this datastore when a replication is undone.
        /// </summary>
        protected ManagedObjectReference _dstDatastore;
        /// <summary>
        /// Put in brackets in front of every destination datastore path, for example in the
        /// RegisterVM_Task path and the CreateVirtualDisk_Task path.
        /// </summary>
        protected string _dstDatastoreName = "";

        /// <summary>
        /// свойство для задания логина для подключения к исходному ESX-хосту
        /// </summary>
        public string SrcLogin
        {
            get { return _srcLogin; }
            // The setters only change the stored value and do not reconnect. Later calls still use
            // the new value for HTTP downloads, VixDiskLib connections and re-logins, while the
            // SOAP session stays the one opened at connect time.
            set { _srcLogin = value; }
        }

        /// <summary>
        /// свойство для задания пароля для подключения к исходному ESX-хосту
        /// </summary>
        public string SrcPassword
        {
            get { return _srcPassword; }
            set { _srcPassword = value; }
        }

        /// <summary>
        /// свойство для задания IP-адреса исходного ESX-хоста
        /// </summary>
        public string SrcIp
        {
            get { return _srcIp; }
            set { _srcIp = value; }
        }

        /// <summary>
        /// свойство для задания логина для подключения к целевому ESX-хосту
        /// </summary>
        public string DstLogin
        {
            get { return _dstLogin; }
            set { _dstLogin = value; }
        }

        /// <summary>
        /// свойство для задания пароля для подключения к целевому ESX-хосту
        /// </summary>
        public string DstPassword
        {
            get { return _dstPassword; }
            set { _dstPassword = value; }
        }

        /// <summary>
        /// свойство для задания IP-адреса целевого ESX-хоста
        /// </summary>
        public string DstIp
        {
            get { return _dstIp; }
            set { _dstIp = value; }
        }

        /// <summary>
        /// метод для подключения к левому хосту 
        /// </summary>
        /// <param name="ip">IP-адрес</param>
        /// <param name="login">логин для доступа к ESX-хосту</param>
        /// <param name="password">пароль для доступа к ESX-хосту</param>
        /// <returns>boolean-признак успешности подключения</returns>
        public bool ConnectToSourceServer(string ip, string login, string password)
        {
            // Any exception, including a login fault thrown by the SOAP client, is turned into
            // false. In that case the credential fields and _srcConnected stay as they were, but
            // _srcService and possibly _srcServiceContent have already been replaced by the new
            // objects.
            try
            {
                // создаём экземпляр VimService для подключения к серверу
                _srcService = new VimService();
                // Adds CertPolicy.ValidateRemoteCertificate to the process-wide
                // ServicePointManager callback with Delegate.Combine. The callback applies to
                // every HTTPS request in the application domain, including the SOAP calls and the
                // WebClient transfers in Replicate. Each connect call combines the delegate again.
                ServicePointManager.ServerCertificateValidationCallback =
                    Delegate.Combine(ServicePointManager.ServerCertificateValidationCallback,
                                     new RemoteCertificateValidationCallback(CertPolicy.ValidateRemoteCertificate))
                        as RemoteCertificateValidationCallback;
                // "ServiceInstance" is the fixed root object of the vSphere API. Calling
                // RetrieveServiceContent on it returns the references to the session manager, the
                // root folder and the other managers that this class uses.
                ManagedObjectReference morSi = new ManagedObjectReference();
                morSi.type = "ServiceInstance";
                morSi.Value = "ServiceInstance";
                _srcService.Url = String.Format(@"https://{0}/sdk", ip);
                // A fresh cookie container is created on each connect so that the session cookie
                // issued by Login below is kept and sent with every later request on this service
                // object.
                _srcService.CookieContainer = new CookieContainer ();

                // получаем контент
                _srcServiceContent = _srcService.RetrieveServiceContent(morSi);
                // A null service content means the host gave no entry point, so the method stops
                // before trying to log in.
                if (_srcServiceContent == null)
                    return false;

                // логинимся на сервер
                UserSession userSession = _srcService.Login(_srcServiceContent.sessionManager, login,
                                                                password, null);
                // Stops when the login gives no session. The credential fields below are written
                // only after both calls have succeeded.
                if (userSession == null)
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            // The credentials are kept here because VixDiskLib and the HTTP file access need the
            // plain login and password, not just the SOAP session.
            _srcLogin = login;
            _srcPassword = password;
            _srcIp = ip;
            _srcUrl = _srcService.Url;
            // This flag is the last thing set, so _srcConnected is never true without a service, a
            // service content and a session to go with it.
            _srcConnected = true;
            return true;
        }

        /// <summary>
        /// метод для подключения к правому хосту
        /// </summary>
        /// <param name="ip">IP-адрес</param>
        /// <param name="login">логин для доступа к ESX-хосту</param>
        /// <param name="password">пароль для доступа к ESX-хосту</param>
        /// <returns>boolean-признак успешности подключения</returns>
        public bool ConnectToDestinationServer(string ip, string login, string password)
        {
            // Mirrors ConnectToSourceServer but fills the destination fields. It also combines the
            // certificate callback into ServicePointManager once more.
            try
            {
                // создаём экземпляр VimService для подключения к серверу
                _dstService = new VimService();
                ServicePointManager.ServerCertificateValidationCallback =
                    Delegate.Combine(ServicePointManager.ServerCertificateValidationCallback,
                                     new RemoteCertificateValidationCallback(CertPolicy.ValidateRemoteCertificate))
                        as RemoteCertificateValidationCallback;
                ManagedObjectReference morSi = new ManagedObjectReference();
                morSi.type = "ServiceInstance";
                morSi.Value = "ServiceInstance";
                _dstService.Url = String.Format(@"https://{0}/sdk", ip);
                _dstService.CookieContainer = new CookieContainer();

                // получаем контент
                _dstServiceContent = _dstService.RetrieveServiceContent(morSi);
                if (_dstServiceContent == null)
                    return false;

                // логинимся на сервер
                UserSession userSession = _dstService.Login(_dstServiceContent.sessionManager, login,
                                                                password, null);
                if (userSession == null)
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            _dstLogin = login;
            _dstPassword = password;
            _dstIp = ip;
            _dstUrl = _dstService.Url;
            _dstConnected = true;
            return true;
        }

        /// <summary>
        /// метод для репликации виртуальной машины
        /// </summary>
        /// <param name="srcVmId">Id исходной ВМ</param>
        /// <param name="dstDatacenterName">имя дата-центра на целевом хосте</param>
        /// <param name="dstDatastoreName">имя хранилища на целевом хосте</param>
        /// <param name="dstVmPath">путь для создания ВМ</param>
        /// <param name="dstVmName">имя ВМ на целевом хосте</param>
        /// <param name="context">указатель на контекст инкрементации</param>
        /// <param name="needContext">флаг необходимости контекста</param>
        /// <param name="perfInfo">указатель на структуру для сбора статистики</param>
        /// <param name="aborted">указатель на переменную, отвечающую за перевод 
        /// процесса репликации в стадию "прервано"</param>
        /// <returns></returns>
        public bool Replicate(string srcVmId, string dstDatacenterName, string dstDatastoreName,
                                string dstVmPath, string dstVmName, ref IntPtr context, bool needContext,
                                IntPtr perfInfo, IntPtr aborted)
        {
            // Both sessions must be open. Without them the method returns false without throwing
            // and without touching any fields.
            if (!_srcConnected || !_dstConnected)
                return false;

            // Both connection handles start at zero so the finally block disconnects only those
            // that ConnectEx actually opened.
            IntPtr srcConnection = IntPtr.Zero;
            IntPtr dstConnection = IntPtr.Zero;
            // The catch at the end turns any exception into false. It does not remove snapshots,
            // unregister the VM or delete destination files; only the finally block runs, and it
            // closes the VixDiskLib connections.
            try
            {
                // получаем сведения об имени хранилища на левом хосте
                ManagedObjectReference srcVm = new ManagedObjectReference();
                // Builds the VM reference directly from the caller's id without a lookup. An id
                // that does not exist fails at the first property fetch, and that failure ends in
                // the outer catch.
                srcVm.type = "VirtualMachine";
                srcVm.Value = srcVmId;
                VirtualMachineUsageOnDatastore[] usages =
                    (VirtualMachineUsageOnDatastore[])
                    CESXiUtils.GetProperties(_srcService, _srcServiceContent, srcVm,
                                             new[] {"storage.perDatastoreUsage"})["storage.perDatastoreUsage"];
                // The first entry of storage.perDatastoreUsage is taken as the source datastore.
                // If the VM lists no usage at all, the index throws and the method returns false
                // through the outer catch.
                _srcDatastore = usages[0].datastore;
                
                // Takes the VM's parent folder and then that folder's parent as the datacenter.
                // The result is a datacenter only when the VM sits directly in the datacenter's VM
                // folder.
                ManagedObjectReference srcVmFolderObj = (ManagedObjectReference)CESXiUtils.GetProperties(_srcService, _srcServiceContent, srcVm,
                                             new[] { "parent" })["parent"];
                _srcDatacenter = (ManagedObjectReference)CESXiUtils.GetProperties(_srcService, _srcServiceContent,
                                                                                    srcVmFolderObj, new[] { "parent" })
                    ["parent"];
                // These names are fetched from the source host. They are later used in the HTTP
                // URL of the config file and in the VixDiskLib vmxSpec.
                _srcDatastoreName =
                    (string)
                    CESXiUtils.GetProperties(_srcService, _srcServiceContent, _srcDatastore, new string[] {"name"})
                        ["name"];
                _srcDatacenterName =
                    (string)
                    CESXiUtils.GetProperties(_srcService, _srcServiceContent, _srcDatacenter, new string[] {"name"})
                        ["name"];

                // получаем сведения об имени дата-центра и хранилища назначения
                if (!String.IsNullOrEmpty(dstDatacenterName))
                {
                    // Searches the destination root folder's children for a datacenter whose name
                    // matches exactly, case included. The first match is used.
                    _dstDatacenterName = dstDatacenterName;
                    ManagedObjectReference[] dcs =
                        (ManagedObjectReference[])
                        CESXiUtils.GetProperties(_dstService, _dstServiceContent, _dstServiceContent.rootFolder,
                                                    new[] {"childEntity"})["childEntity"];
                    // The name of each child entity is fetched with its own GetProperties call, so
                    // the cost grows with the number of children.
                    for (int i = 0; i < dcs.Length; ++i)
                    {
                        string name =
                            (String)
                            CESXiUtils.GetProperties(_dstService, _dstServiceContent, dcs[i], new[] {"name"})["name"];
                        if (name != null && dstDatacenterName == name)
                        {
                            _dstDatacenter = dcs[i];
                            break;
                        }
                    }
                    // Returning here needs no cleanup, because nothing has been created on the
                    // destination yet.
                    if (_dstDatacenter == null)
                        // более подходящей информации об ошибке нет 
                        return false;
                }
                else
                {
                    // When no datacenter name is given, the source datacenter's name and managed
                    // object reference are reused as they are for the destination side.
                    _dstDatacenterName = _srcDatacenterName;
                    _dstDatacenter = _srcDatacenter;
                }
                if (!String.IsNullOrEmpty(dstDatastoreName))
                {
                    // The datastore is searched only among the datastore property of the
                    // datacenter chosen above, again by exact name with the first match winning.
                    _dstDatastoreName = dstDatastoreName;
                    ManagedObjectReference[] dss =
                        (ManagedObjectReference[])
                        CESXiUtils.GetProperties(_dstService, _dstServiceContent, _dstDatacenter,
                                                    new[] {"datastore"})["datastore"];
                    for (int i = 0; i < dss.Length; ++i)
                    {
                        string name =
                            (String)
                            CESXiUtils.GetProperties(_dstService, _dstServiceContent, dss[i], new[] {"name"})["name"];
                        if (name != null && dstDatastoreName == name)
                        {
                            _dstDatastore = dss[i];
                            break;
                        }
                    }
                    // Like the datacenter check, this exit comes before anything is written to the
                    // destination, so no cleanup is needed.
                    if (_dstDatastore == null)
                        // более подходящей информации об ошибке нет 
                        return false;
                }
                else
                {
                    // When no datastore name is given, the source datastore's name and reference
                    // are reused for the destination.
                    _dstDatastoreName = _srcDatastoreName;
                    _dstDatastore = _srcDatastore;
                }

                // dstVmPath is the .vmx path relative to the datastore, and its folder is
                // everything before the last '/'. For "copy/copy.vmx" the folder is "copy". A path
                // without any '/' makes LastIndexOf return -1, Remove throws, and the outer catch
                // returns false.
                string dstVmFolder = dstVmPath.Remove(dstVmPath.LastIndexOf('/'));
                
                // создаём каталог для виртуальной машины и копируем её конфиг
                VirtualMachineFileLayoutEx layoutEx =
                    (VirtualMachineFileLayoutEx)
                    CESXiUtils.GetProperties(_srcService, _srcServiceContent, srcVm,
                                             new[] {"layoutEx"})["layoutEx"];
                // Receives the name of the first file of type "config" in the source layout, in
                // the form "[datastore] folder/file.vmx". It stays empty if no config file is
                // listed.
                String path = "";
                // получаем путь к файлу конфигурации
                foreach (VirtualMachineFileLayoutExFileInfo file in layoutEx.file)
                {
                    if (file.type == "config")
                    {
                        path = file.name;
                        break;
                    }
                }
                // Any failure while copying the config file leads to deleting dstVmFolder on the
                // destination datastore and returning false. This includes an empty path, a
                // download error and an upload error.
                try
                {
                    // убираем путь к хранилищу
                    int configStart = path.LastIndexOf(']') + 1;
                    // Strips the "[datastore]" prefix and the spaces after it. For "[ds1]
                    // vm1/vm1.vmx", configStart first points just after ']', then skips the space,
                    // leaving "vm1/vm1.vmx". An empty path gives configStart 0, path[0] throws,
                    // and the inner catch handles it.
                    while (path[configStart] == ' ')
                        ++configStart;
                    path = path.Substring(configStart);

                    // Addresses the file through the host's /folder HTTP interface, with dcPath
                    // and dsName as query parameters. The path and both names are URL-encoded
                    // separately, so a '/' inside the path is encoded as well.
                    string srcConfigUrl = "https://" + _srcIp + "/folder/" + HttpUtility.UrlEncode(path) +
                                    "?dcPath=" + HttpUtility.UrlEncode(_srcDatacenterName) +
                                    "&dsName=" + HttpUtility.UrlEncode(_srcDatastoreName);

                    // чтение файла конфигурации
                    WebClient client = new WebClient();
                    if (client == null)
                        return false;
                    // The download uses the source host's login and password as NetworkCredential.
                    // The certificate callback installed at connect time also applies to this
                    // HTTPS request.
                    client.Credentials = new NetworkCredential(_srcLogin, _srcPassword);
                    // OpenRead starts the download, and the whole file is read line by line into
                    // cfg before the stream is closed.
                    var iStream = new System.IO.StreamReader(client.OpenRead(srcConfigUrl));
                    if (iStream == null)
                        return false;

                    // чтение и редактирование информации о виртуальной машине
                    String currstr;
                    List<String> cfg = new List<string>();
                    while ((currstr = iStream.ReadLine()) != null)
                        cfg.Add(currstr);
                    iStream.Close();

                    // TestConfigLine removes every line that starts with "uuid", "cleanShutdown"
                    // or "vc.uuid", so variants such as "uuid.bios" go as well. Two fixed settings
                    // are then appended in place of the removed ones.
                    cfg.RemoveAll(TestConfigLine);
                    cfg.Add("uuid.action = \"create\"");
                    cfg.Add("cleanShutdown = \"TRUE\"");

                    // запись редактированного файла конфигурации
                    client.Credentials = new NetworkCredential(_dstLogin, _dstPassword);
                    // Uses dstVmPath unchanged, so the edited .vmx is written to exactly that
                    // relative path on the chosen destination datastore and datacenter.
                    String dstConfigUrl = "https://" + _dstIp + "/folder/" + HttpUtility.UrlEncode(dstVmPath) +
                                    "?dcPath=" + HttpUtility.UrlEncode(_dstDatacenterName) +
                                    "&dsName=" + HttpUtility.UrlEncode(_dstDatastoreName);
                    // OpenWrite sends an HTTP PUT. The upload is completed when the writer is
                    // flushed and closed below.
                    var oStream = new System.IO.StreamWriter(client.OpenWrite(dstConfigUrl, @"PUT"));

                    if (oStream == null)
                        return false;
                    // Each line is written back with WriteLine, which ends it with the platform
                    // line terminator.
                    foreach (string line in cfg) // пишем в выходной файл
                        oStream.WriteLine(line);
                    oStream.Flush();
                    oStream.Close();
                }
                catch (Exception)
                {
                    // The result of DatastoreDeleteFolder is ignored. The method reports false
                    // whether or not the folder could be removed.
                    DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                    return false;
                }

                // регистрируем виртуальную машину
                ManagedObjectReference dstVmFolderObj =
                    (ManagedObjectReference)
                    CESXiUtils.GetProperties(_dstService, _dstServiceContent, _dstDatacenter, new[] {"vmFolder"})
                              ["vmFolder"];
                // The new VM is registered in the datacenter's vmFolder. The first child of
                // hostFolder supplies both the host list and the resource pool, and only hosts[0]
                // and dstHosts[0] are used, so a datacenter with no compute resource throws here.
                ManagedObjectReference dstHostsFolder =
                    (ManagedObjectReference)
                    CESXiUtils.GetProperties(_dstService, _dstServiceContent, _dstDatacenter, new[] { "hostFolder" })
                              ["hostFolder"];
                ManagedObjectReference[] hosts =
                    (ManagedObjectReference[])
                    CESXiUtils.GetProperties(_dstService, _dstServiceContent, dstHostsFolder, new[] {"childEntity"})
                              ["childEntity"];
                ManagedObjectReference[] dstHosts =
                    (ManagedObjectReference[])
                    CESXiUtils.GetProperties(_dstService, _dstServiceContent, hosts[0],
                                             new[] {"host"})["host"];
                // The resource pool is read from the same first hostFolder child, so the pool and
                // the host belong together.
                ManagedObjectReference dstResourcePool =
                    (ManagedObjectReference)
                    CESXiUtils.GetProperties(_dstService, _dstServiceContent, hosts[0], new[] {"resourcePool"})
                              ["resourcePool"];

                // регистрируем вновь созданную машину
                ManagedObjectReference task =
                    _dstService.RegisterVM_Task(dstVmFolderObj, "[" + _dstDatastoreName + "] " + dstVmPath,
                                                dstVmName, false, dstResourcePool, dstHosts[0]);
                // After the task finishes, taskResult holds the reference to the newly registered
                // VM. RegisterVM_Task is given "[datastore] dstVmPath", the caller's VM name,
                // false for the template flag, the pool and the first host.
                Object taskResult = null;
                // WaitForTaskCompletion blocks until the task ends. Only the error state counts as
                // failure here.
                TaskInfoState ret = CESXiUtils.WaitForTaskCompletion(_dstService, _dstServiceContent, task,
                                                                        ref taskResult);

                // случай неудачной регистрации
                if (ret == TaskInfoState.error)
                {
                    // Registration failed, so only the uploaded folder needs to be removed.
                    DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                    return false;
                }
                // retVm identifies the copy on the destination host. Its Value becomes dstVmId in
                // the context, and it is the VM that every later failure path unregisters.
                ManagedObjectReference retVm = (ManagedObjectReference)taskResult;

                // если нужен контекст, то включаем для исходной машины трекинг изменений
                if (needContext)
                {
                    // Enables changed block tracking on the source VM, which QueryChangedDiskAreas
                    // in Increment relies on. The Specified flag is what makes the SOAP serializer
                    // send the boolean field at all.
                    VirtualMachineConfigSpec vmspec = new VirtualMachineConfigSpec();
                    vmspec.changeTrackingEnabled = true;
                    vmspec.changeTrackingEnabledSpecified = true;
                    // The reconfigure runs only when a context is requested, and the method waits
                    // for it before taking the snapshot.
                    task = _srcService.ReconfigVM_Task(srcVm, vmspec);

                    // ждём завершения задачи
                    taskResult = null;
                    ret = CESXiUtils.WaitForTaskCompletion(_srcService, _srcServiceContent, task,
                                                            ref taskResult);


                }

                // создаём снапшот
                VirtualMachineFileLayoutEx layoutExBeforeSnapshot =
                    (VirtualMachineFileLayoutEx)
                    CESXiUtils.GetProperties(_srcService, _srcServiceContent, srcVm,
                                                new[] { "layoutEx" })["layoutEx"];

                // The layout read just before this call keeps the disk file names as they are
                // without the snapshot, and those names are used to name the destination disks.
                // The snapshot is taken without memory (false) and with quiescing (true).
                task = _srcService.CreateSnapshot_Task(srcVm, "Arkady", "4otkiy snapshot", false, true);
                taskResult = null;
                // On error the VM registered on the destination is unregistered and its folder
                // deleted, because no disk data has been copied yet.
                ret = CESXiUtils.WaitForTaskCompletion(_srcService, _srcServiceContent, task, ref taskResult);
                // если при создании снапшота произошла ошибка, то...
                if (ret == TaskInfoState.error)
                {
                    // ...отменяем регистрацию вирт. машины на правом хосте
                    // ...и удаляем все файлы искусственно созданного каталога
                    _dstService.UnregisterVM(retVm);
                    DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                    return false;
                }

                // получаем ссылку на снапшот
                ManagedObjectReference snapshotRef = (ManagedObjectReference) taskResult;
                // These two lists are filled side by side, so index i of one matches index i of
                // the other, as long as each snapshot disk finds exactly one disk with the same
                // key in the layout from before the snapshot.
                List<string> sourcePaths = new List<string>();
                List<string> destPaths = new List<string>();
                // заполняем данные контекста инкрементации
                IncrementationContext rContext = new IncrementationContext();
                // rContext collects the two VM ids and, for each disk, the source key, destination
                // key and changeId. At the end it is written into the unmanaged context block.
                rContext.targets = new ReplicationTargets();
                rContext.targets.srcVmId = srcVmId;
                rContext.targets.dstVmId = retVm.Value;

                // заполняем данные для собирания статистики
                PerformanceInfo perf = new PerformanceInfo();
                perf.SourceInfo = new IOInfo();
                perf.TargetInfo = new IOInfo();

                // All counters start at zero, and the copy loops below add to the read and written
                // byte counts.
                perf.SourceInfo.ullTotalBytes = 0;
                perf.SourceInfo.ulReadBytes = 0;
                perf.TargetInfo.ullTotalBytes = 0;
                perf.TargetInfo.ulWrittenBytes = 0;

                // получаем раскладку файлов машины после создания снапшота
                layoutEx =
                    (VirtualMachineFileLayoutEx)
                    CESXiUtils.GetProperties(_srcService, _srcServiceContent, srcVm,
                                             new[] {"layoutEx"})["layoutEx"];

                // ищем наш снапшот
                foreach (VirtualMachineFileLayoutExSnapshotLayout snapshot in layoutEx.snapshot)
                {
                    // Finds the layout of the snapshot just taken by comparing managed object ids.
                    if (snapshot.key.Value == snapshotRef.Value)
                    {
                        // проходим по дискам нашей машины
                        int i = 0;
                        // i counts the disks of this snapshot so that rContext.disksInfo[i] lines
                        // up with sourcePaths[i] and destPaths[i].
                        foreach (VirtualMachineFileLayoutExDiskLayout disk in snapshot.disk)
                        {
                            // если мы только создали ВМ, то нужно задать контекст
                            if (needContext || perfInfo != IntPtr.Zero)
                            {
                                // если массив данных инкрементации ещё не создан, то создаём его
                                if (rContext.disksInfo == null)
                                    rContext.disksInfo = new DiskIncrementationContext[snapshot.disk.Length];

                                // получаем конфигурацию диска снапшота для определения changeId
                                VirtualHardware hardware =
                                    (VirtualHardware)
                                    CESXiUtils.GetProperties(_srcService, _srcServiceContent, snapshotRef,
                                                                new[] { "config.hardware" })["config.hardware"];

                                // The changeId comes from the snapshot's own hardware
                                // configuration, so it marks this snapshot's point in time.
                                // Increment later passes it to QueryChangedDiskAreas. The hardware
                                // is fetched again for every disk.
                                string diskChangeId = "";
                                foreach (VirtualDevice device in hardware.device)
                                {
                                    // The layout disk key matches the device key in the hardware
                                    // list. The backing is cast to a flat version 2 disk, and any
                                    // other backing type throws to the outer catch.
                                    if (device.key == disk.key)
                                    {
                                        VirtualDiskFlatVer2BackingInfo backing =
                                            (VirtualDiskFlatVer2BackingInfo)device.backing;
                                        diskChangeId = backing.changeId;

                                        VirtualDisk virtualDisk = (VirtualDisk)device;
                                        // Capacity in KB times 1024 gives bytes. A disk of 8388608
                                        // KB adds 8589934592 bytes to the source total. This sum
                                        // is built only when needContext or perfInfo is set;
                                        // otherwise the total stays 0.
                                        perf.SourceInfo.ullTotalBytes += (ulong)(virtualDisk.capacityInKB * 1024);
                                        break;
                                    }
                                }

                                // dstKey is 0 at this point and is filled in after the destination
                                // disk has been created and found in the destination VM's layout.
                                DiskIncrementationContext diCtx = new DiskIncrementationContext();
                                diCtx.srcKey = disk.key;
                                // dstKey пока что 0
                                diCtx.dstKey = 0;
                                diCtx.changeId = diskChangeId;
                                rContext.disksInfo[i] = diCtx;
                            }
                            // Takes the last file in the chain recorded for this snapshot, using
                            // fileKey[0] as an index into layoutEx.file. The disk is read from
                            // that file.
                            String srcDiskPath = layoutEx.file[disk.chain[disk.chain.Length - 1].fileKey[0]].name;
                            sourcePaths.Add(srcDiskPath);

                            // Looks for the same disk key in the layout from before the snapshot.
                            // For a disk named "[ds1] vm1/vm1.vmdk" and dstVmPath "copy/copy.vmx",
                            // the destination path becomes "copy/vm1.vmdk".
                            foreach (VirtualMachineFileLayoutExDiskLayout diskBeforeSnapshot in layoutExBeforeSnapshot.disk)
                            {
                                if (disk.key == diskBeforeSnapshot.key)
                                {
                                    String dstDiskPath =
                                        layoutExBeforeSnapshot.file[diskBeforeSnapshot.chain[diskBeforeSnapshot.chain.Length - 1].fileKey[0]].name;
                                    // The folder is derived again from dstVmPath in the same way
                                    // as dstVmFolder above.
                                    String dstFldName = dstVmPath.Remove(dstVmPath.LastIndexOf('/'));
                                    String dstFileName = dstDiskPath.Substring(dstDiskPath.LastIndexOf('/') + 1);
                                    destPaths.Add(dstFldName + @"/" + dstFileName);
                                }
                            }
                            // i is incremented even when no context is built, so it always equals
                            // the number of disks already visited.
                            ++i;
                        }
                        // Only the matching snapshot is processed; the loop stops after it.
                        break;
                    }
                }

                // если на левом хосте у машины нет файлов дисков, то прерываем выполнение
                if (sourcePaths.Count <= 0)
                {
                    // RemoveSnapshot_Task is started here but not waited for. The destination VM
                    // and folder are removed even though the method then returns true.
                    _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);
                    _dstService.UnregisterVM(retVm);
                    DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                    // файлов нет, но машину мы тем не менее переместили - значит, успех
                    return true;
                }
                // The target total mirrors the source total, since each destination disk is
                // created with the capacity of its source disk.
                perf.TargetInfo.ullTotalBytes = perf.SourceInfo.ullTotalBytes;

                if (perfInfo != IntPtr.Zero)
                {
                    // Writes six 64-bit counters at fixed byte offsets into the caller's unmanaged
                    // block. These offsets must match the caller's own layout of that structure.
                    // The same six writes are repeated after every copied chunk.
                    Marshal.WriteInt64(perfInfo, 858, (long)perf.SourceInfo.ulReadBytes);
                    Marshal.WriteInt64(perfInfo, 866, (long)perf.SourceInfo.ulWrittenBytes);
                    Marshal.WriteInt64(perfInfo, 874, (long)perf.SourceInfo.ullTotalBytes);
                    Marshal.WriteInt64(perfInfo, 971, (long)perf.TargetInfo.ulReadBytes);
                    Marshal.WriteInt64(perfInfo, 979, (long)perf.TargetInfo.ulWrittenBytes);
                    Marshal.WriteInt64(perfInfo, 987, (long)perf.TargetInfo.ullTotalBytes);
                }

                // Подключаемся к обоим серверам

                vixDisk.VixDiskLibConnectParams srcVixParams;
                // VixDiskLib connection settings for the source host. They use the plain login and
                // password kept at connect time.
                srcVixParams = new vixDisk.VixDiskLibConnectParams();
                vixDisk.VixDiskLibConnectParams dstVixParams;
                dstVixParams = new vixDisk.VixDiskLibConnectParams();

                srcVixParams.serverName = _srcIp;
                srcVixParams.creds.uid.userName = _srcLogin;
                srcVixParams.creds.uid.password = _srcPassword;
                srcVixParams.port = 902;
                srcVixParams.credType = (uint)vixDisk.VixDiskLibCredType.VIXDISKLIB_CRED_UID;
                // The source vmxSpec is the config path with the datastore prefix removed, plus
                // dcPath and dsName, and it is not URL-encoded here. Example:
                // "vm1/vm1.vmx?dcPath=dc1&dsName=ds1".
                srcVixParams.vmxSpec = path + @"?dcPath=" + _srcDatacenterName + @"&dsName=" + _srcDatastoreName;

                // ConnectEx is called with readOnly false and with no snapshot reference and no
                // transport mode list. The handle is kept in srcConnection so the finally block
                // can disconnect it.
                VixError err = vixDisk.ConnectEx(ref srcVixParams, false, null, null, ref srcConnection);
                if (err != VixError.VIX_OK)
                {
                    // From here on, every failure starts the snapshot removal, unregisters the
                    // destination VM and deletes its folder before returning false.
                    _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);
                    _dstService.UnregisterVM(retVm);
                    DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                    return false;
                }

                dstVixParams.serverName = _dstIp;
                dstVixParams.creds.uid.userName = _dstLogin;
                dstVixParams.creds.uid.password = _dstPassword;
                dstVixParams.port = 902;
                dstVixParams.credType = (uint)vixDisk.VixDiskLibCredType.VIXDISKLIB_CRED_UID;
                // так как мы создали новый каталог для ВМ, то vmx-файл у нас будет в нём
                // (логично, не так ли?)
                dstVixParams.vmxSpec = dstVmPath + @"?dcPath=" + _dstDatacenterName + @"&dsName=" + _dstDatastoreName;

                // The destination connection names the copied .vmx, so that VM's context is used
                // when its disks are opened.
                err = vixDisk.ConnectEx(ref dstVixParams, false, null, null, ref dstConnection);
                if (err != VixError.VIX_OK)
                {
                    _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);
                    _dstService.UnregisterVM(retVm);
                    DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                    return false;
                }

                // Each disk is copied in turn: open the source, read its capacity, create a
                // matching destination disk, optionally record its key, then copy the data in 1
                // MiB chunks.
                for (int i = 0; i < sourcePaths.Count; ++i)
                {
                    IntPtr diskMainSrc = IntPtr.Zero;
                    IntPtr diskMainDst = IntPtr.Zero;
                    // The source disk is opened read-only, through the snapshot file that was
                    // chosen above.
                    err = vixDisk.Open(srcConnection, sourcePaths[i],
                                        vixDisk.VIXDISKLIB_FLAG_OPEN_READ_ONLY, ref diskMainSrc);
                    if (err != VixError.VIX_OK)
                    {
                        _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);
                        _dstService.UnregisterVM(retVm);
                        DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                        return false;
                    }
                    IntPtr diskMainInfoSrc = IntPtr.Zero;
                    // diskMainInfoSrc receives a structure allocated by the library, which is then
                    // copied into a managed VixDiskLibInfo.
                    err = vixDisk.GetInfo(diskMainSrc, ref diskMainInfoSrc);
                    if (err != VixError.VIX_OK)
                    {
                        _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);
                        _dstService.UnregisterVM(retVm);
                        DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                        return false;
                    }
                    // получаем сведения об исходном диске
                    vixDisk.VixDiskLibInfo sourceDiskInfo =
                        (vixDisk.VixDiskLibInfo)
                        Marshal.PtrToStructure(diskMainInfoSrc, typeof (vixDisk.VixDiskLibInfo));
                    // создаём новый vmdk-диск на новом хосте
                    ulong newDiskCap = sourceDiskInfo.capacity * vixDisk.VIXDISKLIB_SECTOR_SIZE;
                    // newDiskCap is the capacity in sectors times the sector size: 16777216
                    // sectors of 512 bytes give 8589934592 bytes, which is 8388608 KB. Every new
                    // disk uses an lsiLogic adapter and preallocated storage, whatever the source
                    // disk uses.
                    FileBackedVirtualDiskSpec vSpec = new FileBackedVirtualDiskSpec();
                    vSpec.adapterType = @"lsiLogic";
                    vSpec.diskType = @"preallocated";
                    vSpec.capacityKb = (long)(newDiskCap / 1024);
                    
                    // If creating the disk throws, for example because the session has expired
                    // during a long copy, the method logs in again once and retries. A second
                    // exception goes to the outer catch.
                    try
                    {
                        task = _dstService.CreateVirtualDisk_Task(_dstServiceContent.virtualDiskManager,
                                                                "[" + _dstDatastoreName + "] " + destPaths[i],
                                                                _dstDatacenter, vSpec);
                    }
                    catch (Exception)
                    {
                        if (_dstService.Login(_dstServiceContent.sessionManager, _dstLogin, _dstPassword, null) !=
                            null)
                            task = _dstService.CreateVirtualDisk_Task(_dstServiceContent.virtualDiskManager,
                                                                    "[" + _dstDatastoreName + "] " + destPaths[i],
                                                                    _dstDatacenter, vSpec);
                        
                    }

                    // taskResult is reset before each wait so it does not carry a value from an
                    // earlier task.
                    taskResult = null;
                    ret = CESXiUtils.WaitForTaskCompletion(_dstService, _dstServiceContent, task, ref taskResult);
                    // данные о диске на удалённом сервере
                    if (ret == TaskInfoState.error)
                    {
                        // The source disk handle is open at this point, so it is closed before the
                        // usual undo steps.
                        vixDisk.Close(diskMainSrc);
                        _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);
                        _dstService.UnregisterVM(retVm);
                        DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                        return false;
                    }
                    // The copied .vmx already names this disk file. After RefreshStorageInfo the
                    // destination VM's layout is expected to list the disk so its key can be
                    // found.
                    _dstService.RefreshStorageInfo(retVm);
                    if (needContext)
                    {
                        VirtualMachineFileLayoutEx dstLayoutEx =
                        (VirtualMachineFileLayoutEx)
                        CESXiUtils.GetProperties(_dstService, _dstServiceContent, retVm, new[] { "layoutEx" })["layoutEx"];

                        // The key is found by checking whether the last file name in a disk's
                        // chain contains destPaths[i]. If several disks match, the last one wins;
                        // -1 means none matched.
                        int retKey = -1;
                        foreach (VirtualMachineFileLayoutExDiskLayout dl in dstLayoutEx.disk)
                        {
                            if (dl.chain != null &&
                                dstLayoutEx.file[dl.chain[dl.chain.Length-1].fileKey[0]].name.Contains(destPaths[i]))
                                retKey = dl.key;
                        }

                        // Without the destination key, Increment could not find the disk later, so
                        // the replication is undone.
                        if (retKey == -1)
                        {
                            vixDisk.Close(diskMainSrc);
                            _dstService.UnregisterVM(retVm);
                            _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);
                            DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                            return false;
                        }
                        // Replaces the placeholder 0 set earlier with the key the destination host
                        // gave the new disk.
                        rContext.disksInfo[i].dstKey = retKey;
                    }

                    // диск, принимающий данные, пропишем ниже (точнее - его голову)
                    // открываем диск
                    err = vixDisk.Open(dstConnection, "[" + _dstDatastoreName + "] " + destPaths[i],
                        0, ref diskMainDst);


                    // The destination disk was opened with flags 0, meaning read-write, so Write
                    // calls below can change it.
                    if (err != VixError.VIX_OK)
                    {
                        vixDisk.Close(diskMainSrc);
                        _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);
                        _dstService.UnregisterVM(retVm);
                        DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                        return false;
                    }

                    // The chunk size is 1 MiB, which is 2048 sectors of 512 bytes. The buffer has
                    // one extra sector.
                    ulong count = 1024 * 1024;
                    byte[] buffer = new byte[count + vixDisk.VIXDISKLIB_SECTOR_SIZE];
                    if (buffer == null)
                    {
                        vixDisk.Close(diskMainSrc);
                        vixDisk.Close(diskMainDst);
                        _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);
                        _dstService.UnregisterVM(retVm);
                        DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                        return false;
                    }
                    // Copies whole chunks first. An 8589934592-byte disk takes 8589934592 /
                    // 1048576 = 8192 iterations, and anything left over is handled after the loop.
                    for (ulong j = 0; j < newDiskCap / count; ++j)
                    {
                        // The abort flag is read once per chunk. A nonzero value undoes the whole
                        // replication and returns true instead of false.
                        if (aborted != IntPtr.Zero)
                        {
                            int value = Marshal.ReadInt32(aborted);
                            if (value != 0)
                            {
                                vixDisk.Close(diskMainSrc);
                                vixDisk.Close(diskMainDst);
                                _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);
                                _dstService.UnregisterVM(retVm);
                                DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                                return true;
                            }
                        }
                        // With 1 MiB chunks and 512-byte sectors, chunk j starts at sector j ×
                        // 2048 and covers 2048 sectors.
                        ulong startSec = (j * count) / vixDisk.VIXDISKLIB_SECTOR_SIZE;
                        ulong numSec = count / vixDisk.VIXDISKLIB_SECTOR_SIZE;
                        err = vixDisk.Read(diskMainSrc, startSec, numSec, buffer);
                        if (err != VixError.VIX_OK)
                        {
                            _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);
                            _dstService.UnregisterVM(retVm);
                            DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                            return false;
                        }
                        err = vixDisk.Write(diskMainDst, startSec, numSec, buffer);
                        if (err != VixError.VIX_OK)
                        {
                            _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);
                            _dstService.UnregisterVM(retVm);
                            DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                            return false;
                        }

                        // Progress is counted in chunk bytes, and the written count always equals
                        // the read count.
                        perf.SourceInfo.ulReadBytes += count;
                        perf.TargetInfo.ulWrittenBytes = perf.SourceInfo.ulReadBytes;

                        // The counters are published after each chunk so the caller can follow the
                        // progress.
                        if (perfInfo != IntPtr.Zero)
                        {
                            Marshal.WriteInt64(perfInfo, 858, (long)perf.SourceInfo.ulReadBytes);
                            Marshal.WriteInt64(perfInfo, 866, (long)perf.SourceInfo.ulWrittenBytes);
                            Marshal.WriteInt64(perfInfo, 874, (long)perf.SourceInfo.ullTotalBytes);
                            Marshal.WriteInt64(perfInfo, 971, (long)perf.TargetInfo.ulReadBytes);
                            Marshal.WriteInt64(perfInfo, 979, (long)perf.TargetInfo.ulWrittenBytes);
                            Marshal.WriteInt64(perfInfo, 987, (long)perf.TargetInfo.ullTotalBytes);
                        }
                    }
                    // обрабатываем остаток от деления размера диска на размер буфера
                    if (newDiskCap % count > 0)
                    {
                        // The leftover part starts where the full chunks ended. For a disk of 10
                        // MiB plus 512 bytes, the loop copies 10 chunks and this step copies 1
                        // sector starting at sector 20480.
                        err = vixDisk.Read(diskMainSrc, (newDiskCap - (newDiskCap % count)) / vixDisk.VIXDISKLIB_SECTOR_SIZE,
                                            (newDiskCap % count) / vixDisk.VIXDISKLIB_SECTOR_SIZE,
                                            buffer);
                        if (err != VixError.VIX_OK)
                        {
                            vixDisk.Close(diskMainSrc);
                            vixDisk.Close(diskMainDst);
                            _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);
                            _dstService.UnregisterVM(retVm);
                            DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                            return false;
                        }
                        err = vixDisk.Write(diskMainDst, (newDiskCap - (newDiskCap % count)) / vixDisk.VIXDISKLIB_SECTOR_SIZE,
                                            (newDiskCap % count) / vixDisk.VIXDISKLIB_SECTOR_SIZE,
                                            buffer);
                        if (err != VixError.VIX_OK)
                        {
                            vixDisk.Close(diskMainSrc);
                            vixDisk.Close(diskMainDst);
                            _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);
                            _dstService.UnregisterVM(retVm);
                            DatastoreDeleteFolder(_dstService, _dstServiceContent, _dstDatastore, dstVmFolder);
                            return false;
                        }

                        // Adds the remainder, so after each disk the read count has grown by
                        // exactly that disk's capacity.
                        perf.SourceInfo.ulReadBytes += newDiskCap % count;
                        perf.TargetInfo.ulWrittenBytes = perf.SourceInfo.ulReadBytes;

                        if (perfInfo != IntPtr.Zero)
                        {
                            Marshal.WriteInt64(perfInfo, 858, (long)perf.SourceInfo.ulReadBytes);
                            Marshal.WriteInt64(perfInfo, 866, (long)perf.SourceInfo.ulWrittenBytes);
                            Marshal.WriteInt64(perfInfo, 874, (long)perf.SourceInfo.ullTotalBytes);
                            Marshal.WriteInt64(perfInfo, 971, (long)perf.TargetInfo.ulReadBytes);
                            Marshal.WriteInt64(perfInfo, 979, (long)perf.TargetInfo.ulWrittenBytes);
                            Marshal.WriteInt64(perfInfo, 987, (long)perf.TargetInfo.ullTotalBytes);
                        }
                    }
                    // Both disk handles are closed before moving to the next disk, while the
                    // connections stay open until the finally block.
                    vixDisk.Close(diskMainSrc);
                    vixDisk.Close(diskMainDst);
                }

                // удаляем снапшот
                try
                {
                    // The removal is started without waiting for it. If the call throws, the
                    // method logs in again and tries once more.
                    _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);
                }
                catch (Exception)
                {
                    if (_srcService.Login(_srcServiceContent.sessionManager, _srcLogin, _srcPassword, null) != null)
                        _srcService.RemoveSnapshot_Task(snapshotRef, false, false, false);

                }

                // восстанавливаем информацию о контексте
                if (needContext)
                {
                    // The block holds a 4-byte disk count, then ReplicationTargets, then one
                    // DiskIncrementationContext per disk, each sized by Marshal.SizeOf. The memory
                    // comes from AllocHGlobal and is handed to the caller, and Increment later
                    // reads and overwrites it in place.
                    context = Marshal.AllocHGlobal(4 + Marshal.SizeOf(typeof (ReplicationTargets)) +
                                                   Marshal.SizeOf(typeof (DiskIncrementationContext))*rContext.disksInfo.Length);
                    // The count comes first, so Increment can read it before it knows how many
                    // disk entries follow.
                    Marshal.WriteInt32(context, rContext.disksInfo.Length);

                    // Writing starts 4 bytes in, just after the count.
                    IntPtr shift = new IntPtr(context.ToInt64() + 4);
                    // записываем контекст в массив байт
                    Marshal.StructureToPtr(rContext.targets, shift, false);
                    // shift moves forward by each structure's marshalled size, so the disk entries
                    // follow one another without gaps.
                    shift = new IntPtr(shift.ToInt64() + Marshal.SizeOf(rContext.targets));
                    foreach (DiskIncrementationContext cont in rContext.disksInfo)
                    {
                        Marshal.StructureToPtr(cont, shift, false);
                        shift = new IntPtr(shift.ToInt64() + Marshal.SizeOf(cont));
                    }
                }
            }
            catch (Exception)
            {
                // Any exception ends here with false. Snapshots, the registered VM and copied
                // files are left as they are at that moment.
                return false;
            }
            finally
            {
                // отключаемся от обоих серверов
                if (srcConnection != IntPtr.Zero)
                    vixDisk.Disconnect(srcConnection);
                // The finally block runs on every exit, including the early returns, and releases
                // whichever connections were opened.
                if (dstConnection != IntPtr.Zero)
                    vixDisk.Disconnect(dstConnection);
            }
            // Reached after all disks were copied and, when requested, the context was written.
            return true;
        }

        /// <summary>
        /// метод для проведения инкрементации
        /// </summary>
        /// <param name="createSnapshot"></param>
        /// <param name="snapshotMaxCount"></param>
        /// <param name="context">указатель на контекст, полученный при первоначальной синхронизации</param>
        /// <returns></returns>
        public bool Increment(bool createSnapshot, int snapshotMaxCount, ref IntPtr context)
        {
            // Uses the same connection checks as Replicate before anything else is done.
            if (!_srcConnected || !_dstConnected)
                return false;

            // Renews both sessions before any work. A failed login is ignored here, and later
            // calls fail on their own if the session is not valid.
            try
            {
                _srcService.Login(_srcServiceContent.sessionManager, _srcLogin, _srcPassword, null);
            }
            catch (Exception)
            {
                
            }

            try
            {
                _dstService.Login(_dstServiceContent.sessionManager, _dstLogin, _dstPassword, null);
            }
            catch (Exception)
            {

            }

            // Reads the context in the layout that Replicate wrote: the disk count from the first
            // 4 bytes, then the targets, then count disk entries.
            IncrementationContext ctx = new IncrementationContext();
            IntPtr shift = context;
            int count = Marshal.ReadInt32(shift);
            shift = new IntPtr(context.ToInt64() + 4);

            // The targets hold the ids of the source and destination VMs, which become the
            // references built below.
            ctx.targets = (ReplicationTargets) Marshal.PtrToStructure(shift, typeof (ReplicationTargets));
            shift = new IntPtr(shift.ToInt64() + Marshal.SizeOf(ctx.targets));
            // The array is sized by the stored count, and the same count is written back at the
            // end.
            ctx.disksInfo = new DiskIncrementationContext[count];

            for (int i = 0; i < count; ++i)
            {
                DiskIncrementationContext disk =
                    (DiskIncrementationContext) Marshal.PtrToStructure(shift, typeof (DiskIncrementationContext));
                ctx.disksInfo[i] = disk;
                shift = new IntPtr(shift.ToInt64() + Marshal.SizeOf(disk));
            }

            // исходная машина
            ManagedObjectReference srcVm = new ManagedObjectReference();
            srcVm.type = "VirtualMachine";
            srcVm.Value = ctx.targets.srcVmId;

            ManagedObjectReference dstVm = new ManagedObjectReference();
            dstVm.type = "VirtualMachine";
            dstVm.Value = ctx.targets.dstVmId;

            // Unlike Replicate, the source datastore here is the first entry of the VM's datastore
            // property.
            _srcDatastore =
            ((ManagedObjectReference[])
            CESXiUtils.GetProperties(_srcService, _srcServiceContent, srcVm,
                                     new[] { "datastore" })["datastore"])[0];

            // The datacenter is again taken as the parent of the VM's parent folder, as in
            // Replicate.
            ManagedObjectReference srcVmFolderObj = (ManagedObjectReference)CESXiUtils.GetProperties(_srcService, _srcServiceContent, srcVm,
                                         new[] { "parent" })["parent"];
            _srcDatacenter = (ManagedObjectReference)CESXiUtils.GetProperties(_srcService, _srcServiceContent,
                                                                                srcVmFolderObj, new[] { "parent" })
                ["parent"];
            _srcDatastoreName =
                (string)
                CESXiUtils.GetProperties(_srcService, _srcServiceContent, _srcDatastore, new string[] { "name" })
                    ["name"];
            _srcDatacenterName =
                (string)
                CESXiUtils.GetProperties(_srcService, _srcServiceContent, _srcDatacenter, new string[] { "name" })
                    ["name"];

            // целевая машина
            _dstDatastore =
            ((ManagedObjectReference[])
            CESXiUtils.GetProperties(_dstService, _dstServiceContent, dstVm,
                                     new[] { "datastore" })["datastore"])[0];

            // The destination location is read from the registered VM itself, not from names given
            // by the caller.
            ManagedObjectReference dstVmFolderObj = (ManagedObjectReference)CESXiUtils.GetProperties(_dstService, _dstServiceContent, dstVm,
                                         new[] { "parent" })["parent"];
            _dstDatacenter = (ManagedObjectReference)CESXiUtils.GetProperties(_dstService, _dstServiceContent,
                                                                                dstVmFolderObj, new[] { "parent" })
                ["parent"];
            _dstDatastoreName =
                (string)
                CESXiUtils.GetProperties(_dstService, _dstServiceContent, _dstDatastore, new string[] { "name" })
                    ["name"];
            _dstDatacenterName =
                (string)
                CESXiUtils.GetProperties(_dstService, _dstServiceContent, _dstDatacenter, new string[] { "name" })
                    ["name"];

            // A fresh source snapshot freezes the data to copy. If it fails there is nothing to
            // undo, so the method just returns false.
            ManagedObjectReference task = _srcService.CreateSnapshot_Task(srcVm, "Arkady", "4otkiy snapshot", false, true);
            Object taskResult = null;
            TaskInfoState ret = CESXiUtils.WaitForTaskCompletion(_srcService, _srcServiceContent, task,
                                                                    ref taskResult);

            if (ret == TaskInfoState.error)
                return false;

            // From here on, each failure path starts removing this source snapshot before
            // returning false.
            ManagedObjectReference ourSrcSnapshot = (ManagedObjectReference)taskResult;

            // создаём снапшот, если была включена соответствующая опция
            if (createSnapshot)
            {
                // When a destination snapshot is requested, the destination VM's current snapshot
                // list is read first.
                VirtualMachineFileLayoutEx layout =
                    (VirtualMachineFileLayoutEx)
                    CESXiUtils.GetProperties(_dstService, _dstServiceContent, dstVm, new[] { "layoutEx" })
                              ["layoutEx"];
                if (layout == null)
                {
                    _srcService.RemoveSnapshot_Task(ourSrcSnapshot, false, false, false);
                    return false;
                }

                // Removes the first entries of layout.snapshot until snapshotMaxCount remain. With
                // 5 snapshots and a limit of 3, entries 0 and 1 are removed, and the new snapshot
                // below is then added on top.
                if (layout.snapshot != null && layout.snapshot.Length > snapshotMaxCount)
                {
                    for (int i = 0; i < layout.snapshot.Length - snapshotMaxCount; ++i)
                    {
                        // Each removal is waited for before the next one starts.
                        task = _dstService.RemoveSnapshot_Task(layout.snapshot[i].key, false, false, false);
                        taskResult = null;
                        ret = CESXiUtils.WaitForTaskCompletion(_dstService, _dstServiceContent, task,
                                                                ref taskResult);
                    }
                }

                // The destination snapshot is taken before any changes are applied, so the copy's
                // previous state is kept in it.
                task = _dstService.CreateSnapshot_Task(dstVm, "Zinovy", "4otkiy snapshot", false, true);
                taskResult = null;
                ret = CESXiUtils.WaitForTaskCompletion(_dstService, _dstServiceContent, task, ref taskResult);
                // If the destination snapshot fails, only the source snapshot is removed.
                if (ret == TaskInfoState.error)
                {
                    _srcService.RemoveSnapshot_Task(ourSrcSnapshot, false, false, false);
                    return false;
                }
            }

            // получаем данные об изменениях в дисках
            foreach (DiskIncrementationContext disk in ctx.disksInfo)
            {
                // Asks for the disk areas that changed since the stored changeId, up to this
                // snapshot, starting at offset 0. These areas are the only data this increment
                // copies for the disk.
                DiskChangeInfo dciInfo = _srcService.QueryChangedDiskAreas(srcVm, ourSrcSnapshot,
                                                                            disk.srcKey, 0, disk.changeId);
                if (dciInfo == null)
                {
                    _srcService.RemoveSnapshot_Task(ourSrcSnapshot, false, false, false);
                    return false;
                }

                // The source layout is read again for each disk, and the disk file is looked up
                // inside this increment's snapshot.
                VirtualMachineFileLayoutEx srcLayout = (VirtualMachineFileLayoutEx)
                    CESXiUtils.GetProperties(_srcService, _srcServiceContent, srcVm, new[] { "layoutEx" })
                              ["layoutEx"];
                String srcDiskPath = "";
                foreach (VirtualMachineFileLayoutExSnapshotLayout snapshot in srcLayout.snapshot)
                {
                    if (snapshot.key.Value == ourSrcSnapshot.Value)
                    {
                        foreach (VirtualMachineFileLayoutExDiskLayout layoutDisk in snapshot.disk)
                        {
                            if (layoutDisk.key == disk.srcKey)
                            {
                                // As in Replicate, the last file in the snapshot's chain is
                                // chosen, with fileKey[0] used as an index into the file list.
                                srcDiskPath = srcLayout.file[layoutDisk.chain[layoutDisk.chain.Length-1].fileKey[0]].name;
                                break;
                            }
                        }
                        break;
                    }
                }

                // An empty path means the disk was not found in the snapshot, so the increment
                // stops.
                if (srcDiskPath == "")
                {
                    _srcService.RemoveSnapshot_Task(ourSrcSnapshot, false, false, false);
                    return false;
                }

                // The destination disk is found by the dstKey saved at replication. Its last chain
                // file is taken, which after a destination snapshot is the newest file of that
                // disk.
                VirtualMachineFileLayoutEx dstLayout = (VirtualMachineFileLayoutEx)
                    CESXiUtils.GetProperties(_dstService, _dstServiceContent, dstVm, new[] { "layoutEx" })
                              ["layoutEx"];
                String dstDiskPath = "";
                foreach (VirtualMachineFileLayoutExDiskLayout layoutDisk in dstLayout.disk)
                {
                    if (layoutDisk.key == disk.dstKey)
                    {
                        dstDiskPath =
                            dstLayout.file[layoutDisk.chain[layoutDisk.chain.Length-1].fileKey[0]].name;
                        break;
                    }
                }

                // The destination disk must still exist under the same key; otherwise the
                // increment stops.
                if (dstDiskPath == "")
                {
                    _srcService.RemoveSnapshot_Task(ourSrcSnapshot, false, false, false);
                    return false;
                }

                // определяем пути к файлам диска
                srcDiskPath = srcDiskPath.Substring(srcDiskPath.LastIndexOf("] ") + 2);
                // Removes the "[datastore] " prefix: "[ds1] copy/vm1.vmdk" becomes
                // "copy/vm1.vmdk". ApplyDiskChangeInfo adds the prefix back using the datastore
                // name fields.
                dstDiskPath = dstDiskPath.Substring(dstDiskPath.LastIndexOf("] ") + 2);

                // On failure only the source snapshot is removed. Disks handled earlier in this
                // loop keep the changes already written, and the destination snapshot stays.
                if (!ApplyDiskChangeInfo(srcDiskPath, dstDiskPath, dciInfo))
                {
                    _srcService.RemoveSnapshot_Task(ourSrcSnapshot, false, false, false);
                    return false;
                }
            }

            // получаем нужный нам снапшот
            VirtualMachineFileLayoutEx layoutFin = (VirtualMachineFileLayoutEx)
                    CESXiUtils.GetProperties(_srcService, _srcServiceContent, srcVm, new[] { "layoutEx" })
                              ["layoutEx"];
            // Reads new changeIds from the snapshot just used, so the next Increment asks only for
            // changes made after this point.
            foreach (VirtualMachineFileLayoutExSnapshotLayout snapshot in layoutFin.snapshot)
            {
                if (snapshot.key.Value == ourSrcSnapshot.Value)
                {
                    foreach (VirtualMachineFileLayoutExDiskLayout layoutDisk in snapshot.disk)
                    {
                        // The snapshot's hardware is fetched again for each disk in the layout.
                        VirtualHardware hardware =
                                    (VirtualHardware)
                                    CESXiUtils.GetProperties(_srcService, _srcServiceContent, ourSrcSnapshot,
                                                                new[] { "config.hardware" })["config.hardware"];
                        // A snapshot without hardware data stops the method before the context is
                        // rewritten, so the old changeIds stay in the block.
                        if (hardware == null)
                        {
                            _srcService.RemoveSnapshot_Task(ourSrcSnapshot, false, false, false);
                            return false;
                        }

                        String diskChangeId = "";
                        foreach (VirtualDevice device in hardware.device)
                        {
                            if (device.key == layoutDisk.key)
                            {
                                // The same flat version 2 backing cast as in Replicate. Any other
                                // backing type throws, and Increment has no outer catch around it.
                                VirtualDiskFlatVer2BackingInfo backing =
                                    (VirtualDiskFlatVer2BackingInfo)device.backing;
                                diskChangeId = backing.changeId;
                                break;
                            }
                        }

                        // A disk without a changeId keeps its old value in the context.
                        if (diskChangeId == "")
                            continue;

                        // Every context entry whose srcKey matches gets the new changeId.
                        for (int i = 0; i < ctx.disksInfo.Length; ++i)
                        {
                            if (ctx.disksInfo[i].srcKey == layoutDisk.key)
                            {
                                ctx.disksInfo[i].changeId = diskChangeId;
                            }
                        }
                    }
                    break;
                }
            }

            // The source snapshot is removed without waiting. The destination snapshot, if one was
            // made, is kept.
            _srcService.RemoveSnapshot_Task(ourSrcSnapshot, false, false, false);

            // восстанавливаем информацию о контексте
            Marshal.WriteInt32(context, ctx.disksInfo.Length);
            // The block is overwritten in place with the same layout. The disk count is unchanged,
            // so it still fits the memory Replicate allocated.
            shift = new IntPtr(context.ToInt64() + 4);
            // записываем контекст в массив байт
            Marshal.StructureToPtr(ctx.targets, shift, false);
            shift = new IntPtr(shift.ToInt64() + Marshal.SizeOf(ctx.targets));
            // Each entry now carries its new changeId, while srcKey and dstKey are unchanged.
            foreach (DiskIncrementationContext disk in ctx.disksInfo)
            {
                Marshal.StructureToPtr(disk, shift, false);
                shift = new IntPtr(shift.ToInt64() + Marshal.SizeOf(disk));
            }
            // True means every disk's changed areas were copied and the context was updated.
            return true;
        }

        /// <summary>
        /// метод, осуществляющий копирование диска, описываемого информацией об изменениях,
        /// даваемой VMware
        /// </summary>
        /// <param name="srcDiskPath">относительный путь к исходному диску</param>
        /// <param name="dstDiskPath">относительный путь к целевому диску</param>
        /// <param name="changeInfo">информация об изменениях</param>
        /// <returns>true, если работа прошла нормально; false, если что-то пошло не так именно с этим диском</returns>
        protected bool ApplyDiskChangeInfo(String srcDiskPath, String dstDiskPath, DiskChangeInfo changeInfo)
        {
            // это метод помощник Increment, поэтому проверки на соединение здесь нет
            VixError err;
            // Opens its own pair of connections on every call, so Increment connects and
            // disconnects once per disk.
            IntPtr srcConnection = IntPtr.Zero;
            IntPtr dstConnection = IntPtr.Zero;

            vixDisk.VixDiskLibConnectParams srcVixParams;
            srcVixParams = new vixDisk.VixDiskLibConnectParams();
            vixDisk.VixDiskLibConnectParams dstVixParams;
            dstVixParams = new vixDisk.VixDiskLibConnectParams();

            srcVixParams.serverName = _srcIp;
            srcVixParams.creds.uid.userName = _srcLogin;
            srcVixParams.creds.uid.password = _srcPassword;
            srcVixParams.port = 902;
            srcVixParams.credType = (uint)vixDisk.VixDiskLibCredType.VIXDISKLIB_CRED_UID;
            // No VM is named, so the disks are opened directly by their full datastore path.
            srcVixParams.vmxSpec = null;

            err = vixDisk.ConnectEx(ref srcVixParams, false, null, null, ref srcConnection);
            if (err != VixError.VIX_OK)
                return false;

            dstVixParams.serverName = _dstIp;
            dstVixParams.creds.uid.userName = _dstLogin;
            dstVixParams.creds.uid.password = _dstPassword;
            dstVixParams.port = 902;
            dstVixParams.credType = (uint)vixDisk.VixDiskLibCredType.VIXDISKLIB_CRED_UID;
            dstVixParams.vmxSpec = null;

            err = vixDisk.ConnectEx(ref dstVixParams, false, null, null, ref dstConnection);
            if (err != VixError.VIX_OK)
            {
                // Each failure path releases exactly what has been opened so far.
                vixDisk.Disconnect(srcConnection);
                return false;
            }

            IntPtr diskMainSrc = IntPtr.Zero;
            IntPtr diskMainDst = IntPtr.Zero;

            // Puts back the "[datastore] " prefix that Increment removed, using the names
            // Increment found.
            String srcPath = "[" + _srcDatastoreName + "] " + srcDiskPath;
            err = vixDisk.Open(srcConnection, srcPath, vixDisk.VIXDISKLIB_FLAG_OPEN_READ_ONLY,
                                ref diskMainSrc);
            if (err != VixError.VIX_OK)
            {
                vixDisk.Disconnect(srcConnection);
                vixDisk.Disconnect(dstConnection);
                return false;
            }

            String dstPath = "[" + _dstDatastoreName + "] " + dstDiskPath;
            // Flags 0 open the destination disk read-write.
            err = vixDisk.Open(dstConnection, dstPath, 0,
                                ref diskMainDst);
            if (err != VixError.VIX_OK)
            {
                vixDisk.Close(diskMainSrc);
                vixDisk.Disconnect(srcConnection);
                vixDisk.Disconnect(dstConnection);
                return false;
            }

            // A null changedArea means nothing changed. Nothing is copied and the method still
            // returns true.
            if (changeInfo.changedArea != null)
            {
                for (int i = 0; i < changeInfo.changedArea.Length; ++i)
                {
                    // Start and length are byte offsets into the disk and are turned into sectors
                    // below.
                    ulong changedLength = (ulong) changeInfo.changedArea[i].length;
                    ulong changedStart = (ulong) changeInfo.changedArea[i].start;

                    // The same 1 MiB chunking as in Replicate, with a new buffer for each changed
                    // area.
                    ulong count = 1024*1024;
                    byte[] buffer = new byte[count + vixDisk.VIXDISKLIB_SECTOR_SIZE];
                    if (buffer == null)
                    {
                        vixDisk.Close(diskMainSrc);
                        vixDisk.Close(diskMainDst);
                        vixDisk.Disconnect(srcConnection);
                        vixDisk.Disconnect(dstConnection);
                        return false;
                    }

                    // For an area starting at 1048576 with length 2621440, two full chunks go to
                    // sectors 2048 and 4096. The remaining 524288 bytes, 1024 sectors, start at
                    // sector 6144.
                    for (ulong j = 0; j < changedLength / count; ++j)
                    {
                        // The chunk's byte position is the area start plus j chunks, divided by
                        // the sector size.
                        ulong startSec = (changedStart + j * count) / vixDisk.VIXDISKLIB_SECTOR_SIZE;
                        ulong numSec = count / vixDisk.VIXDISKLIB_SECTOR_SIZE;

                        err = vixDisk.Read(diskMainSrc, startSec, numSec, buffer);
                        if (err != VixError.VIX_OK)
                        {
                            vixDisk.Close(diskMainSrc);
                            vixDisk.Close(diskMainDst);
                            vixDisk.Disconnect(srcConnection);
                            vixDisk.Disconnect(dstConnection);
                            return false;
                        }

                        err = vixDisk.Write(diskMainDst, startSec, numSec, buffer);
                        if (err != VixError.VIX_OK)
                        {
                            vixDisk.Close(diskMainSrc);
                            vixDisk.Close(diskMainDst);
                            vixDisk.Disconnect(srcConnection);
                            vixDisk.Disconnect(dstConnection);
                            return false;
                        }
                    }
                    // обрабатываем остаток от деления размера диска на размер буфера
                    if (changedLength % count != 0)
                    {
                        // The remainder starts right after the last full chunk of this area, not
                        // after the last full chunk of the disk.
                        err = vixDisk.Read(diskMainSrc, (changedStart + (changedLength - changedLength % count)) / vixDisk.VIXDISKLIB_SECTOR_SIZE,
                                            (changedLength % count) / vixDisk.VIXDISKLIB_SECTOR_SIZE, buffer);
                        if (err != VixError.VIX_OK)
                        {
                            vixDisk.Close(diskMainSrc);
                            vixDisk.Close(diskMainDst);
                            vixDisk.Disconnect(srcConnection);
                            vixDisk.Disconnect(dstConnection);
                            return false;
                        }

                        err = vixDisk.Write(diskMainDst, (changedStart + (changedLength - changedLength % count)) / vixDisk.VIXDISKLIB_SECTOR_SIZE,
                                            (changedLength % count) / vixDisk.VIXDISKLIB_SECTOR_SIZE, buffer);
                        if (err != VixError.VIX_OK)
                        {
                            vixDisk.Close(diskMainSrc);
                            vixDisk.Close(diskMainDst);
                            vixDisk.Disconnect(srcConnection);
                            vixDisk.Disconnect(dstConnection);
                            return false;
                        }
                    }
                }
            }
            // Handles are closed before their connections are disconnected, the reverse of the
            // order in which they were opened.
            vixDisk.Close(diskMainSrc);
            vixDisk.Close(diskMainDst);
            vixDisk.Disconnect(srcConnection);
            vixDisk.Disconnect(dstConnection);
            
            return true;
        }

        /// <summary>
        /// The predicate for cfg.RemoveAll. It matches by prefix only and does not trim leading
        /// whitespace, so an indented line is kept.
        /// </summary>
        private static bool TestConfigLine(String line)
        {
            if (line.StartsWith("uuid"))
                return true;

            if (line.StartsWith("cleanShutdown"))
                return true;

            if (line.StartsWith("vc.uuid"))
                return true;

            return false;
        }

        /// <summary>
        /// Deletes every file the datastore browser finds in path and then the folder itself. Any
        /// error gives false, and every caller in this class ignores the result.
        /// </summary>
        private static bool DatastoreDeleteFolder(VimService service, ServiceContent serviceContent,
                                                    ManagedObjectReference datastore, String path)
        {
            try
            {
                // сначала узнаем имя хранилища
                string dstDsName =
                    (string)
                    CESXiUtils.GetProperties(service, serviceContent, datastore, new[] {"name"})["name"];
                // File operations go through the datastore's browser object, and the same
                // reference is passed to each DeleteFile call.
                ManagedObjectReference dsBrowserRef =
                    (ManagedObjectReference)
                    CESXiUtils.GetProperties(service, serviceContent, datastore, new[] {"browser"})["browser"];

                // The search uses "[name] path" and no search spec.
                ManagedObjectReference searchDatastoreTask = service.SearchDatastore_Task(dsBrowserRef,
                                                                                        "[" + dstDsName + "] " + path,
                                                                                        null);
                Object value = null;
                TaskInfoState ret = CESXiUtils.WaitForTaskCompletion(service, serviceContent,
                                                                        searchDatastoreTask, ref value);
                if (ret == TaskInfoState.error)
                    return false;

                // If the search result carries no file array, the foreach throws, the catch
                // returns false, and the folder is left in place.
                HostDatastoreBrowserSearchResults results = (HostDatastoreBrowserSearchResults)value;
                // удаляем всё содержимое каталога
                foreach (FileInfo fileInfo in results.file)
                {
                    // Each file path is joined to the folder as "[name] path/file".
                    service.DeleteFile(dsBrowserRef, @"[" + dstDsName + @"] " + path + @"/" + fileInfo.path);
                }
                // The folder itself is deleted last, after the files inside it.
                service.DeleteFile(dsBrowserRef, "[" + dstDsName + "] " + path);
            }
            catch (Exception)
            {
                return false;
            }
            return true;

        }
    }
}
