/*
 * Guesses whether a file holds text: any zero byte anywhere rejects it, then a control byte other
 * than tab, line feed or carriage return within the first 1024 bytes rejects it. Read failures
 * return false, and an empty file counts as text.
 */
using System;
using System.IO;

namespace BravoLin.Views
{
    public class FileAnalyzer
    {
        public bool IsTextFile(string filePath)
        {
            int sampleSize = 1024; // Tamaño de muestra para análisis
            try
            {
                byte[] buffer = File.ReadAllBytes(filePath);
                if (ContainsNullBytes(buffer))
                {
                    return false; // Archivos binarios suelen tener bytes nulos
                }

                for (int i = 0; i < Math.Min(sampleSize, buffer.Length); i++)
                {
                    if (buffer[i] < 0x20 && buffer[i] != 0x09 && buffer[i] != 0x0A && buffer[i] != 0x0D)
                    {
                        return false; // Caracteres no imprimibles
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool ContainsNullBytes(byte[] data)
        {
            foreach (byte b in data)
            {
                if (b == 0x00)
                    return true;
            }
            return false;
        }
    }
}
