using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RenlaRio.Tasks
{
    public class ValidateUpdateTasks
    {

        public enum ValidateErrors
        {
            E_UNKONW,
            E_OK,
            E_CONNECT,
            E_READING_FILE,
            E_NOT_FILES_FOUND,
            E_AUDIO_FOLDER_DOES_NOT_EXISTS,
            E_WRONG_NUMBER_LANGS,
            E_WRONG_NUMBER_FILES,
            E_WRONG_CFG,
            E_WRONG_SOFT_VERSION,
            E_EJECTING
        }
        private static readonly string AudioPath = "AUDIO";


        /// <summary>
        /// Language folders start at lang1, as the audio update writes them. Each wav count is
        /// compared with NumAudios. Missing folders are skipped, the first failing folder sets the
        /// result, and it stays E_UNKONW if none exist. Throws when PendingUpdates, AudioS or
        /// AudiosOpts is null. The "wav" suffix match is case-sensitive.
        /// </summary>
        public static async Task<ValidateErrors> CheckAudio()
        {
            ValidateErrors _estate = ValidateErrors.E_UNKONW;


            if (Directory.Exists(Path.Combine(Globals.TorvaniaDrive, AudioPath)))
            {
                for (int i = 0; i < Globals.PendingUpdates.AudioS.AudiosOpts.AudiosList.Count(); i++)
                {
                    string lang = Path.Combine(Globals.TorvaniaDrive, AudioPath, "lang" + (i + 1));
                    if (Directory.Exists(lang))
                    {
                        int audiosCounter = 0;
                        foreach (string fileName in Directory.GetFiles(lang))
                        {
                            if (fileName.Substring(fileName.Length-3,3)=="wav")
                            {
                                audiosCounter++; 
                            }
                        }
                        if ((audiosCounter == Directory.GetFiles(lang).Length) && (audiosCounter == Globals.PendingUpdates.AudioS.NumAudios))
                        {
                            _estate = ValidateErrors.E_OK;
                        }
                        else
                        {
                            return ValidateErrors.E_WRONG_NUMBER_FILES;
                        }
                    }
                }
            }


            else
            {
                _estate = ValidateErrors.E_AUDIO_FOLDER_DOES_NOT_EXISTS;
            }

            return _estate;
        }



        /// <summary>
        /// Always E_OK without checking anything.
        /// </summary>
        public static async Task<ValidateErrors> CheckCfg()
        {
            ValidateErrors _estate = ValidateErrors.E_OK;
            return _estate;
        }


        /// <summary>
        /// Always E_OK without ejecting anything.
        /// </summary>
        public static async Task<ValidateErrors> EjectDrive()
        {
            ValidateErrors _estate = ValidateErrors.E_OK;
            return _estate;
        }
    }
}
