/*
 * Static holder for the current network status. Assigning curStatus stores the value and invokes
 * onStatusChange, which starts as an empty lambda so it can be invoked before anyone subscribes.
 */
using System;
using UnityEngine;

namespace Zalritor
{
    public class NetworkStatus
    {
        public static NetStatus curStatus
        {
            get { return _curStatus; }
            set
            {
                _curStatus = value;
                onStatusChange.Invoke(_curStatus);
            }
        }
        public static Action<NetStatus> onStatusChange = (a) => { };
        /// <summary>
        /// Writing this field directly skips the change notification.
        /// </summary>
        public static NetStatus _curStatus = NetStatus.NotConnected;
    }
}
