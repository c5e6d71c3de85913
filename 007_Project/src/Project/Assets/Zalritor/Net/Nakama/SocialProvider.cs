using UnityEngine;
using Zalritor.SOA;

namespace Zalritor.Net.Nakama
{
    /// <summary>
    /// The social provider the lobby and login talk to. Never null: chosen at first use, a
    /// <see cref="NakamaSocialProvider"/> on the default <see cref="NakamaConfig"/> when the project's
    /// Resources BoolVar "Net/UseNakamaSocial" is on, else <see cref="NoOpSocialProvider"/>.
    /// </summary>
    public static class SocialProvider
    {
        public const string UseNakamaPath = "Net/UseNakamaSocial";

        private static ISocialProvider _current;

        public static ISocialProvider Current
        {
            get
            {
                if (_current == null)
                {
                    var useNakama = Resources.Load<BoolVar>(UseNakamaPath);
                    _current = useNakama != null && useNakama.Value
                        ? new NakamaSocialProvider(new NakamaConfig())
                        : new NoOpSocialProvider();
                }
                return _current;
            }
            set { _current = value; }
        }
    }
}
