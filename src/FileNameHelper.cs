/*
 * Checks a user-entered file name for a named field and returns true with a message when, after
 * trimming, it is empty or holds a character the platform bars from file names.
 */
using System;
using System.IO;
using System.Linq;

namespace Rendario.Applications.Perseus.Project
{
    public class FileNameHelper
    {
        public static bool IsInvalid(string fileName, string fieldName, out string errorMessage)
        {
            errorMessage = string.Empty;
            string trimmedName = fileName.Trim();
            if (string.IsNullOrEmpty(trimmedName))
                errorMessage = string.Format("{0} cannot be empty", fieldName);
            // An empty name contains no characters, so the emptiness message set above is never
            // replaced here.
            if (Path.GetInvalidFileNameChars()
                .Any(x => trimmedName.Contains(x.ToString())))
                errorMessage = string.Format(@"{0} cannot contain any of these characters: {1}",
                    fieldName, GetInvalidCharsList());

            return !string.IsNullOrEmpty(errorMessage);
        }

        private static string GetInvalidCharsList()
        {
            string invalidChars = string.Empty;
            foreach (char invalidCharacter in Path.GetInvalidFileNameChars())
                if (invalidCharacter >= 32)
                {
                    if (invalidChars.Length > 0)
                        invalidChars += " ";
                    invalidChars += invalidCharacter;
                }
            return invalidChars;    
        }
    }
}
