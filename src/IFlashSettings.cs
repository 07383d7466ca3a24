/*
 * Declares the Flash feature state enum, a settings struct and a dual interface that gets and sets
 * that struct whole.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    #region Enumerated Constants

    [ComVisible(true)]
    [Guid("82b81996-3bd1-4745-b91f-b94bd586251c")]
    public enum FlashFeatureState
    {
        On,
        Off,
        Prompt,
    }

    #endregion

    #region Structures

    [ComVisible(true)]
    [Guid("cd60f3e6-2b98-4e0a-8009-d54cc7f987e4")]
    public struct FlashSettingsData
    {
        public FlashFeatureState FeatureState;

        /// <summary>
        /// Both URL strings marshal as COM BSTRs.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string DownloadURL;
        [MarshalAs(UnmanagedType.BStr)]
        public string LearnMoreURL;
        
        /// <summary>
        /// Marshals as a 4-byte Win32 BOOL rather than a 1-byte value.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool FeatureStateReadOnly;
    }

    #endregion

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("f8f466df-86f0-44d5-9da9-01db6851cfa2")]
    public interface IFlashSettings
    {
        FlashSettingsData Get();
        void Set(FlashSettingsData data);
    }
}
