using UnityEngine;
using UnityEngine.Events;

namespace Zalritor
{
    /// <summary>
    /// Members are matched to the publisher setting by their integer value, so their order decides
    /// which publisher each one stands for.
    /// </summary>
    public enum Sponsor
    {
        None,
        ZalritorGames,
        CrazyGames,
        Poki,
        Y8,
        GameDistribution,
    }

    public class SponsorExclusiveObj : MonoBehaviour
    {
        public UnityEvent enableActions;
        public UnityEvent destroyActions;
        /// <summary>
        /// A match against this list calls die before includeSponsors is checked.
        /// </summary>
        [SerializeField] private Sponsor[] includeSponsors;
        [SerializeField] private Sponsor[] excludeSponsors;
        public DisableType disableType = DisableType.DeActivate;

        private void Start()
        {
            Publisher pub = GameData.s.settings.targetPublisher;

            foreach (Sponsor sponsor in excludeSponsors)
            {
                // The comparison uses underlying integers; for example, Poki (3) matches whichever
                // Publisher member has value 3.
                if ((int)sponsor == (int)pub)
                {
                    die();
                }
            }

            // An empty include list puts no limit on publishers and skips enableActions entirely.
            if (includeSponsors.Length > 0)
            {
                // This local shadows the die method, which is why the method is called as
                // this.die() below.
                bool die = true;
                foreach (Sponsor sponsor in includeSponsors)
                {

                    if ((int)sponsor == (int)pub)
                    {
                        die = false;
                        break;
                    }
                }
                if (die)
                {
                    this.die();
                } else
                {
                    doEnableActions();
                }
            }
        }

        private void doEnableActions()
        {
            enableActions?.Invoke();
        }

        private void die()
        {
            // Listeners run before the object is deactivated or destroyed; for any other
            // DisableType value only the listeners run.
            destroyActions?.Invoke();
            if(disableType == DisableType.DeActivate)
            {
                gameObject.SetActive(false);
            }
            if(disableType == DisableType.Destory)
            {
                Destroy(gameObject);
            }
        }
    }
}
