/*
 * Kinds of manager an IController adds, finds and removes per session, numbered from 0 in order.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [Guid("362e1b72-7d89-4ba7-9002-899026f4eb7c")]
    public enum ManagerCategory
    {
        USB,
        Flash,
        Display,
        FileAccess,
        AudioAccess,
        TWAINAccess,
        WC
    }
}
