// Stands in for the identity store of the Control Center host: one stored generated password.
using System;

namespace QlClr.GenPwd
{
    public class GeneratedPassword
    {
        string _name, _password, _url;
        DateTime _created;

        public GeneratedPassword(string name, string password, DateTime created, string url)
        {
            _name = name;
            _password = password;
            _created = created;
            _url = url;
        }

        public string Name { get { return _name; } }
        public string Password { get { return _password; } }
        public DateTime Created { get { return _created; } }
        public string Url { get { return _url; } }
    }
}
