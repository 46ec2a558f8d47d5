using System.Collections.Generic;

namespace Peldera
{
    /// <summary>
    /// An error reported to clients: a domain, a code within it and user info, whose
    /// "localizedDescription" entry says what went wrong.
    /// </summary>
    public class Error
    {
        public const string LocalizedDescriptionKey = "localizedDescription";

        string _domain;
        int _code;
        Dictionary<string, string> _userInfo;

        public int code { get { return _code; } }

        public string localizedDescription
        {
            get
            {
                string description;
                return _userInfo.TryGetValue(LocalizedDescriptionKey, out description) ? description : null;
            }
        }

        public Error(string domain, int code, Dictionary<string, string> userInfo)
        {
            _domain = domain;
            _code = code;
            _userInfo = userInfo ?? new Dictionary<string, string>();
        }

        public Error(string domain, int code, string localizedDescription)
            : this(domain, code, new Dictionary<string, string> { { LocalizedDescriptionKey, localizedDescription } })
        {
        }

        public override string ToString()
        {
            return string.Format("{0} error {1}: {2}", _domain, _code, localizedDescription);
        }
    }
}
