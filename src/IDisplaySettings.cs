/*
 * Declares the COM-visible DisplayMode enum, a struct carrying one DisplayMode, and a dual
 * interface that reads and writes that struct as a whole. DisplayMode values are numbered from 0
 * in declaration order, Unknown being 0 and MAX 4, so reordering them changes what COM clients
 * receive.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    #region Enumerated Constants

    [ComVisible(true)]
    [Guid("CFA1BA68-D227-4D9D-9595-5E5EF533D8F0")]
    public enum DisplayMode
    {
        Unknown,
        ScaleToFit,
        ActualSize,
        ChangingResolution,
		MAX,
    }

    #endregion

    #region Structures

    [ComVisible(true)]
    [Guid("DAE7D2C5-2E95-4806-B1EB-1CF4B8BAE483")]
    public struct DisplaySettingsData
    {
        public DisplayMode displayMode;
    }

    #endregion

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("35F2085B-9D2D-408D-B891-CD714F1AFCBC")]
    public interface IDisplaySettings
    {
        DisplaySettingsData Get();
        void Set(DisplaySettingsData data);
    }
}
