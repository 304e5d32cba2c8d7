/*
 * Tests three dialog view models without any window: the number pad editing a
 * QuantifiedValueLength within a range, a dropdown whose first entry means no choice, and the
 * confirmation dialog manager, whose cancel raises CloseRequested with false.
 */
using System.Collections.Generic;
using NUnit.Framework;
using Telvanex.Controls;
using Telvanex.Controls.Dialogs;
using Telvanex.Devices;
using Telvanex.Shared.Units;

namespace Telvanex.Tests
{
    [TestFixture]
    public class ControlsTests
    {
        [Test]
        public void NumberPadAppliesTheEnteredValueAndClosesOnlyWhenItIsValid()
        {
            // Range 0 to 100 µm, start value 10 µm, which the pad shows as "10" without a unit.
            var qv = new QuantifiedValueLength("Step", Length.FromMicrometer(10),
                new Range<Length>(Length.Zero, Length.FromMicrometer(100)));
            int closed = 0;
            // The DelegateCommand is the close action; counting its calls shows whether the pad
            // closed.
            var pad = new NumberPadVM(qv, new DelegateCommand(_ => closed++));
            Assert.That(pad.Value, Is.EqualTo("10"));
            Assert.That(pad.HasRange, Is.True);

            pad.Value = "25";
            pad.ApplyValueCommand.Execute(null);
            // Apply parses the text and writes it into the quantified value before closing.
            Assert.That(qv.QuantifiedValue, Is.EqualTo(Length.FromMicrometer(25)));
            Assert.That(closed, Is.EqualTo(1));
            Assert.That(pad.Error, Is.Null);

            // Outside the range the pad stays open and shows why.
            pad.Value = "500";
            // 500 lies above the 100 µm maximum, so the close count must stay at 1 from the
            // earlier apply.
            pad.ApplyValueCommand.Execute(null);
            Assert.That(closed, Is.EqualTo(1));
            Assert.That(pad.Error, Is.Not.Null);

            pad.ClearValueCommand.Execute(null);
            Assert.That(pad.Value, Is.Empty);
        }

        [Test]
        public void DropdownCountsTheFirstEntryAsNoChoice()
        {
            // The first list item is selected at start and counts as no choice, so IsValid stays
            // false until another item is picked.
            var vm = new DropdownDialogVM<string>("Select operator", "ShortName", new List<string> { "-", "AB", "CD" });
            Assert.That(vm.SelectedItem, Is.EqualTo("-"));
            Assert.That(vm.IsValid, Is.False);
            vm.SelectedItem = "CD";
            Assert.That(vm.IsValid, Is.True);
            vm.SelectedItem = "-";
            Assert.That(vm.IsValid, Is.False);

            // An empty list also leaves the dialog invalid.
            Assert.That(new DropdownDialogVM<string>("Select", "Name", new List<string>()).IsValid, Is.False);
        }

        [Test]
        public void CancellingAConfirmationDialogClosesItWithFalseEvenWithoutAWaitingPresenter()
        {
            var manager = new ModalDialogWithConfirmaton();
            // Cancelling with no CloseRequested handler attached must not throw.
            Assert.DoesNotThrow(manager.ModalDialogCancelled);

            bool? result = null;
            manager.CloseRequested += r => result = r;
            manager.ModalDialogCancelled();
            Assert.That(result, Is.False);
        }
    }
}
