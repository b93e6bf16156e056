/*
 * Asks the user to pick a folder and accepts it only when its path equals the root name of a
 * mounted drive, storing that path in Globals.TorvaniaDrive for Unlock to use later. The returned
 * code tells the caller the outcome: E_OK, E_INVALID_DISC for a path that is no drive root,
 * E_WRONG_UNIT on cancel, and E_UNKONW for any other dialog result, which leaves TorvaniaDrive
 * untouched.
 */
using System.IO;
using System.Windows.Forms;

namespace RenlaRio.Tasks
{
    class SearchDeviceTasks
    {
        public enum SearchErrors
        {
            E_UNKONW,
            E_OK,
            E_INVALID_DISC,
            E_WRONG_UNIT
        }

        public static SearchErrors SearchDevice()
        {
            SearchErrors result = SearchErrors.E_UNKONW;

            //Localizamos la carpeta donde esta el dispositivo
            using (FolderBrowserDialog folderDlg = new FolderBrowserDialog())
            {
                folderDlg.Description = BravoLin.Properties.LangResources.drive_search_description;
                DialogResult dlgRes = folderDlg.ShowDialog();

                if (dlgRes == DialogResult.OK)
                {
                    DriveInfo[] driveList = DriveInfo.GetDrives();
                    foreach (DriveInfo drive in driveList)
                    {
                        // Exact string match: a root such as "E:\" equals drive.Name, but a
                        // subfolder such as "E:\data" does not, so picking a folder inside the
                        // drive is rejected.
                        if (drive.Name == folderDlg.SelectedPath)
                        {
                            Globals.TorvaniaDrive = folderDlg.SelectedPath;
                            result = SearchErrors.E_OK;
                            break;
                        }
                    }

                    // Any rejected choice clears TorvaniaDrive, so an earlier drive is not kept.
                    if (result != SearchErrors.E_OK)
                    {
                        result = SearchErrors.E_INVALID_DISC;
                        Globals.TorvaniaDrive = "";
                    }

                }
                else if (dlgRes == DialogResult.Cancel)
                {
                    // Cancel also clears the stored drive, so a drive picked in an earlier call
                    // does not survive.
                    result = SearchErrors.E_WRONG_UNIT;
                    Globals.TorvaniaDrive = "";
                }
            }


            return result;
        }
    }
}
