/*
 * Checks the add-in's helpers one at a time, with no window. Each test builds its object directly
 * and drives it through the calls the add-in makes: encrypt then decrypt, make then take, save
 * then clear, or idle then change then idle. It then asserts on the results.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace ExternalEventsWPF.Tests
{
    public class AddInTests
    {
        [Fact]
        public void LicenceFileCipher_ReadsBackWhatWriteDataWrote()
        {
            // The round trip proves Decrypt undoes Encrypt for one key. The one-character cases
            // pin exact outputs, so a change to the alphabet or to how key letters step fails here
            // even when round trips still pass.
            var cipher = new VigenereCipher();
            const string key = "YOUR-LICENSE-FILE-KEY";
            const string line = "CheckDate: 2026-12-13-17-45";

            Assert.Equal(line, cipher.Decrypt(cipher.Encrypt(line, key), key));
            Assert.Equal("A", cipher.Encrypt("_", "B"));
            Assert.Equal("_", cipher.Decrypt("A", "B"));
            Assert.Equal("#A", cipher.Encrypt("#_", "AB"));
            Assert.Equal("#_", cipher.Decrypt("#A", "AB"));
        }

        [Fact]
        public void Request_IsTakenOnce()
        {
            var request = new RevitRequest();
            request.Make(RevitRequestId.FixClash);

            // Take hands back the pending id and resets the slot, so the second call gets None.
            Assert.Equal(RevitRequestId.FixClash, request.Take());
            Assert.Equal(RevitRequestId.None, request.Take());
        }

        [Fact]
        public void EventHandler_WithNothingPending_RunsNoCommand()
        {
            // thisApp is static and shared by every test. With it null and nothing requested, the
            // test passes if Execute returns without throwing.
            RevitExternalApp.thisApp = null;

            new EventHandler().Execute(new UIApplication());
        }

        [Fact]
        public void Selections_AreSavedAndCleared()
        {
            var data = new WorkData();
            var document = new Document();
            var beams = new List<Element> { new Element(document), new Element(document) };
            data.MainElementsIdcurr = new List<ElementId> { beams[0].Id, beams[1].Id };
            data.MainElementscurr = beams;
            data.Linkel = 1;

            data.FixSelection();

            Assert.Equal(data.MainElementsIdcurr, data.MainElementsId);
            Assert.Equal(data.MainElementsIdcurr, data.Mainelids);
            Assert.Equal(beams, data.MainElements);
            // Hostel comes out as 2 for the two saved beams. Linkel, set by hand above, is zeroed
            // only by ClearSelMn.
            Assert.Equal(2, data.Hostel);

            data.ClearSelMn();

            Assert.Empty(data.MainElementsId);
            Assert.Empty(data.Mainelids);
            Assert.Empty(data.MainElements);
            Assert.Equal(0, data.Hostel);
            Assert.Equal(0, data.Linkel);
        }

        [Fact]
        public void SelectionChangedWatcher_RaisesOncePerChange()
        {
            var application = new UIControlledApplication("2022");
            var document = new Document();
            var uiapp = new UIApplication { ActiveUIDocument = new UIDocument(document) };
            var watcher = new SelectionChangedWatcher(application);
            int raised = 0;
            watcher.SelectionChanged += (sender, e) => raised++;
            ElementId id = new Element(document).Id;

            // An idle pass over an unchanged, empty selection must not raise. After one change,
            // two idle passes raise only once, so a change is reported on the first pass alone.
            application.RaiseIdling(uiapp);
            Assert.Equal(0, raised);

            uiapp.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { id });
            application.RaiseIdling(uiapp);
            application.RaiseIdling(uiapp);

            Assert.Equal(1, raised);
            Assert.Equal(new[] { id }, watcher.Selection);
        }
    }
}
