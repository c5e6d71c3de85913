/*
 * At Start, decides whether this GameObject stays by checking the current publisher, which is
 * fixed here to Publisher.None, against two serialized lists. A match in the exclude list calls
 * die. A non-empty include list runs enableActions when None is in it and calls die when it is
 * not. An empty include list triggers nothing further. die fires destroyActions and then
 * deactivates or destroys the object according to disableType.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace Zalritor
{
    /// <summary>
    /// if this is visible only in publisher, then we include only the specified publisher(s).
    /// if this is visible in other publishers, we exclude the specified publisher(s).
    /// just add this component and specify the publisher(s).
    /// </summary>
    public class PublisherExclusiveObj : MonoBehaviour
    {
        public UnityEvent enableActions;
        public UnityEvent destroyActions;

        /// <summary>
        /// These attributes keep values saved under the old field names when scenes and prefabs
        /// load.
        /// </summary>
        [FormerlySerializedAs("includeSponsors")]
        [SerializeField] Publisher[] includePublishers;

        [FormerlySerializedAs("excludeSponsors")]
        [SerializeField] Publisher[] excludePublishers;

        public DisableType disableType = DisableType.DeActivate;
        
        void Start ()
        {
            Publisher thisPublisher = Publisher.None;

            foreach (Publisher excludePublisher in excludePublishers)
            {
                if (excludePublisher == thisPublisher)
                {
                    die();
                }
            }

            const bool publisherIsAllowed = false;

            if (includePublishers.Length > 0)
            {
                // Starts false and becomes true only on a match, so an include list without None
                // ends in die.
                bool inIncludeSponsor = publisherIsAllowed;

                foreach (Publisher includePublisher in includePublishers)
                {
                    if (includePublisher == thisPublisher)
                    {
                        inIncludeSponsor = true;
                        break;
                    }
                }

                if (inIncludeSponsor)
                {
                    doEnableActions();
                }
                else
                {
                    die();
                }
            }
        }

        void doEnableActions()
        {
            // Null-conditional, so an unassigned event is skipped.
            enableActions?.Invoke();
        }

        void die()
        {
            destroyActions?.Invoke();
            
            // Only DeActivate and Destory have an effect here; each is checked on its own.
            if (disableType == DisableType.DeActivate)
                gameObject.SetActive(false);
            if (disableType == DisableType.Destory)
                Destroy(gameObject);
        }
    }
}
