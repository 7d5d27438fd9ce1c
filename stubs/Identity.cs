// Stands in for the identity store of the Control Center host: the identified user's generated
// passwords, kept in memory.
using System;
using System.Collections;
using QlClr.GenPwd;

namespace ControlCenter
{
    public class Identity
    {
        ArrayList _generatedPasswords = new ArrayList();

        public ArrayList GeneratedPasswords
        {
            get { return _generatedPasswords; }
        }

        public void AddGeneratedPassword(GeneratedPassword generated)
        {
            _generatedPasswords.Add(generated);
        }

        // The name itself when it is not empty and not yet stored, else the trimmed name followed
        // by the lowest free number from 2.
        public string GetValidGeneratedPasswordName(string name)
        {
            if (name.Length > 0 && !IsStored(name))
                return name;
            string trimmed = name.Trim();
            string prefix = trimmed.Length > 0 ? trimmed + " " : "";
            int number = 2;
            while (IsStored(prefix + number))
                number++;
            return prefix + number;
        }

        bool IsStored(string name)
        {
            foreach (GeneratedPassword stored in _generatedPasswords)
                if (string.Compare(stored.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
            return false;
        }
    }
}
