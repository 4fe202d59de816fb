/*
 * Checks what the attributes from IxteLor and IxteLor.WinForms add to small annotated classes. The
 * behaviours covered are registry-backed and store-backed settings, lazily created defaults,
 * inclusive range checks, swallowed and reported exceptions, and a call moved onto a UI thread.
 * Two tests change process-wide state: the static root exception handler and the helper's UI
 * synchronization context. The exception test puts the basic handler back in a finally block so
 * later tests see it again.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using System.Windows.Forms;
using IxteLor.WinForms;
using Microsoft.Win32;
using Xunit;

namespace IxteLor.Tests
{
    public class Settings
    {
        [RegistrySetting(RegistryValueKind.DWord, 5, SubKey = "IxteLor.Tests")]
        public int Count { get; set; }

        [RegistrySetting(RegistryValueKind.String, "Monday", SubKey = "IxteLor.Tests")]
        public DayOfWeek Day { get; set; }

        [RegistrySetting(RegistryValueKind.String, false, SubKey = "IxteLor.Tests")]
        public bool Enabled { get; set; }

        [Range(0, 10)]
        public double Level { get; set; }

        [UserSetting]
        public List<string> Items { get; set; }
    }

    /// <summary>
    /// The getter returns -1 and the setter does nothing, yet the test below expects the stored
    /// value, so the class attribute must route the property to the settings store.
    /// </summary>
    [AutoApplicationSettings]
    public class AppSettings : ApplicationSettingsBase
    {
        [UserScopedSetting, DefaultSettingValue("3")]
        public int Retries { get { return -1; } set { } }
    }

    public class Guarded
    {
        public Thread RanOn;

        [SilentException]
        public int Silent() { throw new InvalidOperationException("silent"); }

        [GracefulExceptionWinForms("Reading failed")]
        public void Graceful() { throw new InvalidOperationException("inner"); }

        [UIThreadWinForms]
        public void OnUi() { RanOn = Thread.CurrentThread; }
    }

    /// <summary>
    /// Records every exception handed to the root handler so the test can count and inspect them;
    /// the logger type is ignored.
    /// </summary>
    class Collecting : IRootExceptionHandler
    {
        public readonly List<Exception> Seen = new List<Exception>();
        public void HandleException(Exception exception, Type loggerType) { Seen.Add(exception); }
    }

    public class AspectTests
    {
        [Fact]
        public void RegistrySettingStoresInTheApplicationKey()
        {
            using (var key = RegistrySettingAttribute.OpenApplicationRegistryKey("IxteLor.Tests"))
            {
                // Deleting with false does not throw when a value is missing, and clearing both
                // first makes the defaults 5 and Monday show whatever an earlier run wrote.
                key.DeleteValue("Count", false);
                key.DeleteValue("Day", false);
                var s = new Settings();
                Assert.Equal(5, s.Count);
                Assert.Equal(DayOfWeek.Monday, s.Day);
                s.Count = 9;
                s.Day = DayOfWeek.Friday;
                // Count is kept as a DWord and reads back as the number 9, while the enum Day is
                // kept by name as the string "Friday".
                Assert.Equal(9, key.GetValue("Count"));
                Assert.Equal("Friday", key.GetValue("Day"));
                // A fresh instance has no value in memory, so this read proves the value came back
                // from the registry.
                Assert.Equal(9, new Settings().Count);
                Assert.Equal(DayOfWeek.Friday, new Settings().Day);
                key.DeleteValue("Enabled", false);
                s.Enabled = true;
                Assert.True(new Settings().Enabled);
            }
        }

        [Fact]
        public void AutoApplicationSettingsReadsAndSavesTheStore()
        {
            var stored = new AppSettings();
            stored["Retries"] = 3; // the store starts at 3, whatever an earlier run saved
            stored.Save();
            var s = new AppSettings();
            s.Retries = 7;
            Assert.Equal(7, s.Retries);
            // A new instance sees 7 although Save was not called after the assignment, so setting
            // the property persisted it.
            Assert.Equal(7, new AppSettings().Retries);
        }

        [Fact]
        public void UserSettingCreatesTheDefaultOnFirstGet()
        {
            var assigned = new List<string>();
            Assert.Same(assigned, new Settings { Items = assigned }.Items);
            var s = new Settings();
            // The first get on an unset property creates a list, and later gets return that same
            // instance; an assigned list is not replaced.
            var items = s.Items;
            Assert.NotNull(items);
            Assert.Same(items, s.Items);
            Assert.NotNull(new Settings().Items);
        }

        [Fact]
        public void RangeRejectsValuesOutsideInclusiveBounds()
        {
            var s = new Settings { Level = 10 };
            Assert.Equal(10, s.Level);
            // The bounds are inclusive, so 10 is accepted while 10.5, just above it, throws with
            // both bounds in the message.
            var ex = Assert.Throws<RangeValidationException>(() => s.Level = 10.5);
            Assert.Equal("Value must be between 0 and 10.", ex.Message);
            Assert.Equal(10, s.Level);
        }

        [Fact]
        public void ExceptionAspectsSwallowAndReport()
        {
            var handler = new Collecting();
            RootExceptionHandlerHost.RootHandler = handler;
            try
            {
                var g = new Guarded();
                Assert.Equal(0, g.Silent());
                g.Graceful();
                // After both calls exactly one exception was reported. Silent swallowed its
                // exception without reporting it, while Graceful reported a UserMessageException
                // carrying the attribute text, with the original exception as its inner exception.
                var uex = Assert.IsType<UserMessageException>(Assert.Single(handler.Seen));
                Assert.Equal("Reading failed", uex.GetUserMessage());
                Assert.Equal("inner", uex.InnerException.Message);
            }
            finally
            {
                RootExceptionHandlerHost.RootHandler = new BasicRootExceptionHandler();
            }
        }

        [Fact]
        public void UIThreadWinFormsPostsToTheUiThread()
        {
            var ready = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                // The context is registered before ready is set, so OnUi cannot run before the
                // helper knows the UI thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                SynchronizationContextHelper.Init(Thread.CurrentThread, SynchronizationContext.Current);
                ready.Set();
                Application.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
            var g = new Guarded();
            g.OnUi();
            var done = new ManualResetEvent(false);
            // Posted callbacks run in order on the UI loop, so when this one sets done the call
            // OnUi posted has already run; it also ends Application.Run so the thread exits.
            SynchronizationContextHelper.UISyncContext.Post(_ => { done.Set(); Application.ExitThread(); }, null);
            Assert.True(done.WaitOne(10000));
            Assert.Same(ui, g.RanOn);
        }
    }
}
