/*
 * Locates and prepares the shared HitCall folder under the machine-wide application data folder,
 * and its Downloads subfolder. A single lazily created instance is reached through Instance. Its
 * constructor creates the root folder and grants broad inherited access to everyone, but only when
 * it creates the folder itself.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ZENTATRO.HitCall.Database
{
    public class FolderManager
    {
        private static FolderManager _instance;

        public string ApplicationDataFolder
        {
            get
            {
                // The path is rebuilt on every read and ends with a backslash, so callers can
                // append a name directly, as DownLoadDirectory does with "Downloads\".
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\HitCall\";
            }
        }

        public string DownLoadDirectory
        {
            get
            {
                var d = ApplicationDataFolder + @"Downloads\";
                // The folder is checked and created on every read, so it reappears even if it was
                // deleted between reads.
                if (!Directory.Exists(d))
                {

                    Directory.CreateDirectory(d);
                }
                return d;
            }
        }



        private FolderManager()
        {
            // The access rule is added only when the folder is created here; a folder that already
            // exists keeps its current permissions.
            if (!Directory.Exists(ApplicationDataFolder))
            {
                DirectoryInfo dInfo = Directory.CreateDirectory(ApplicationDataFolder);
                // WorldSid is the Everyone group, so the rule covers every account on the machine.
                SecurityIdentifier securityIdentifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                DirectorySecurity directorySecurity = dInfo.GetAccessControl();
                // InheritOnly, combined with container and object inheritance, makes the rule
                // apply to subfolders and files inside the folder but not to the folder itself.
                directorySecurity.AddAccessRule(new FileSystemAccessRule(securityIdentifier,
                                                                         FileSystemRights.ReadData
                                                                         | FileSystemRights.WriteData
                                                                         | FileSystemRights.AppendData
                                                                         | FileSystemRights.ReadExtendedAttributes
                                                                         | FileSystemRights.WriteExtendedAttributes
                                                                         | FileSystemRights.ExecuteFile
                                                                         | FileSystemRights.ReadAttributes
                                                                         | FileSystemRights.WriteAttributes
                                                                         | FileSystemRights.Delete
                                                                         | FileSystemRights.ReadPermissions
                                                                         | FileSystemRights.Synchronize,
                                                                         InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                                         PropagationFlags.InheritOnly,
                                                                         AccessControlType.Allow));
                dInfo.SetAccessControl(directorySecurity);
            }
        }

        public static FolderManager Instance
        {
            get
            {
                // The first read builds the instance, which runs the folder setup in the
                // constructor.
                if (_instance == null)
                {
                    _instance = new FolderManager();
                }
                return _instance;
            }

        }
    }
}
