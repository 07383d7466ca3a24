using System;

using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Access;
using Obrotro.RedirectionManager.Manager.Display;
using Obrotro.RedirectionManager.Manager.Flash;
using Obrotro.RedirectionManager.Manager.WC;
using Xunit;

namespace Obrotro.RedirectionManager.Tests
{
    public sealed class SettingsManagerTests : ClientHostTest
    {
        [Fact]
        public void AccessSettingsAreKeptPerCategoryOnceGetAndSetAreRegistered()
        {
            // AddManager alone registers no Get or Set function, so the store below is expected to
            // fail.
            host.Controller.AddManager(1, ManagerCategory.FileAccess);
            IAccessManager file = (IAccessManager)host.Controller.GetManager(1, ManagerCategory.FileAccess);
            AccessSettings settings = new AccessSettings();
            settings.SetAbsoluteValue(7);
            Assert.False(file.StoreSettings(settings));

            // Adding through the host again keeps the same manager for session 1 and FileAccess
            // but now registers Host's Get and Set, so the earlier reference file works from here
            // on.
            Add<IAccessManager>(1, ManagerCategory.FileAccess);
            IAccessManager audio = Add<IAccessManager>(1, ManagerCategory.AudioAccess);
            Assert.True(file.StoreSettings(settings));
            settings.SetAbsoluteValue(9);
            settings.SetEnabled(false);
            // With the enabled flag cleared, 9 is reported as stored, yet retrieval still gives 7:
            // a disabled value is expected not to replace the stored one.
            Assert.True(file.StoreSettings(settings));
            Assert.Equal(7, file.RetrieveSettings().GetAbsoluteValue());
            // Nothing is stored under the key 1 AudioAccess, so Host's Get leaves the value the
            // manager passed in, which is expected to be 0.
            Assert.Equal(0, audio.RetrieveSettings().GetAbsoluteValue());
        }

        [Fact]
        public void FlashSettingsAreRetrievedAndStoredPerSession()
        {
            IFlashManager first = Add<IFlashManager>(1, ManagerCategory.Flash);
            IFlashManager second = Add<IFlashManager>(2, ManagerCategory.Flash);
            FlashSettingsData data = first.RetrieveSettings().Get();
            // Host answers FlashRetrieveSettings with that element of the session's state, so
            // these are the values that state starts with; FeatureStateReadOnly stays at its
            // default.
            Assert.Equal(new FlashSettingsData
            {
                FeatureState = FlashFeatureState.On,
                DownloadURL = "https://localhost/flash/download",
                LearnMoreURL = "https://localhost/flash/learnmore",
            }, data);
            data.FeatureState = FlashFeatureState.Prompt;
            FlashSettings settings = new FlashSettings();
            settings.Set(data);
            // Host copies the text of each element the manager sends into the session's
            // FlashRetrieveSettings element, so the next retrieval reads the new state back.
            Assert.True(first.StoreSettings(settings));
            Assert.Equal(FlashFeatureState.Prompt, first.RetrieveSettings().Get().FeatureState);
            // Session 2 has its own copy of the state, so the store in session 1 leaves it On.
            Assert.Equal(FlashFeatureState.On, second.RetrieveSettings().Get().FeatureState);
        }

        [Fact]
        public void FlashSendsNoReadOnlyStateAndGivesDefaultsWhenInactive()
        {
            IFlashManager flash = Add<IFlashManager>(1, ManagerCategory.Flash);
            FlashSettings settings = new FlashSettings();
            settings.Set(new FlashSettingsData { FeatureState = FlashFeatureState.Off, FeatureStateReadOnly = true });
            // The store reports success, yet the state stays On; Host copies every element it is
            // sent, so the Off value must not have reached it once it was marked read-only.
            Assert.True(flash.StoreSettings(settings));
            Assert.Equal(FlashFeatureState.On, flash.RetrieveSettings().Get().FeatureState);

            host.Execute("remove 1 Flash");
            // Host prints removal as OnStatusChanged with session, category and False; WaitFor
            // polls for up to about ten seconds.
            Assert.True(WaitFor(() => output.ToString().Contains("OnStatusChanged 1 Flash False")));
            Assert.False(((IManager)flash).IsActive());
            // The removed manager still answers calls: retrieval gives default data with a null
            // download URL, and storing fails.
            Assert.Null(flash.RetrieveSettings().Get().DownloadURL);
            Assert.False(flash.StoreSettings(settings));
        }

        [Fact]
        public void DisplayModeIsStoredPerSession()
        {
            IDisplayManager first = Add<IDisplayManager>(1, ManagerCategory.Display);
            IDisplayManager second = Add<IDisplayManager>(2, ManagerCategory.Display);
            DisplaySettings settings = new DisplaySettings();
            settings.Set(new DisplaySettingsData { displayMode = DisplayMode.ScaleToFit });
            // Host's Set keeps the data under the key 1 Display, and Get hands it back for that
            // key only, so session 2 keeps what its manager passed in, expected to be Unknown.
            Assert.True(first.StoreSettings(settings));
            Assert.Equal(DisplayMode.ScaleToFit, first.RetrieveSettings().Get().displayMode);
            Assert.Equal(DisplayMode.Unknown, second.RetrieveSettings().Get().displayMode);

            // Session 3's manager has no Get or Set from Host, so the same store is expected to
            // fail.
            host.Controller.AddManager(3, ManagerCategory.Display);
            Assert.False(((IDisplayManager)host.Controller.GetManager(3, ManagerCategory.Display)).StoreSettings(settings));
        }

        [Fact]
        public void WebcamAndServerNamesCrossTheNativeCallIntact()
        {
            IWCManager first = Add<IWCManager>(1, ManagerCategory.WC);
            IWCManager second = Add<IWCManager>(2, ManagerCategory.WC);
            WCSettings settings = new WCSettings();
            // Accented and non-ASCII characters check that both strings pass through Host's
            // function pointers for Set and Get unchanged.
            WCSettingsData data = new WCSettingsData { DefWebCamName = "Caméra intégrée", ServerName = "serveur-ü.local" };
            settings.Set(data);
            Assert.True(first.StoreSettings(settings));
            Assert.Equal(data, first.RetrieveSettings().Get());
            // Nothing is stored under 2 WC, so Get returns the manager's own data, whose camera
            // name is expected to be null.
            Assert.Null(second.RetrieveSettings().Get().DefWebCamName);
        }
    }
}
