/*
 * Event data carrying one on/off flag; ScriptableType and ScriptableMember expose the class and
 * its SwitchStatus property to browser JavaScript through the Silverlight HTML bridge.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Browser;

namespace CALRIBEX.Player
{
    [ScriptableType]
    public class SwitchEventArgs : System.EventArgs
    {
        bool m_SwitchStatus;

        [ScriptableMember]
        public bool SwitchStatus
        {
            get { return m_SwitchStatus; }
            set { m_SwitchStatus = value; }
        }

        public SwitchEventArgs(bool switchStatus)
        {
            m_SwitchStatus = switchStatus;
        }
    }
}
