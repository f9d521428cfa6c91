/*
 * Wraps a main IControlEvents for the migration and relays its state-change and throttle events to
 * this object's own subscribers. It can also raise an abort that only this wrapper's subscribers
 * see. The constructor subscribes to the main object, and Dispose unsubscribes and clears the
 * reference. After Dispose, RaiseAbort only logs.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Reflection;

namespace Lannoto.Services.OffsiteServer.Library.Helpers.V7Migrate {
	internal class V7MigrateControlEvents : IControlEvents, IDisposable {
		private ILogProvider Logger;

		public event EventHandler<ControlEventArgs> StateChange;
		public event EventHandler<ThrottleEventArgs> Throttle;
		/// <summary>
		/// Reads through to the wrapped object, so an abort raised by RaiseAbort does not change
		/// it; repeated RaiseAbort calls fire again until the main state itself becomes Abort.
		/// </summary>
		public ControlEventArgs.State CurrentState { get => MainControlEvents.CurrentState; }
		public IControlEvents MainControlEvents { get; private set; }
		public V7MigrateControlEvents(IControlEvents mainControlEvents, ILogProvider logger) {
			MainControlEvents = mainControlEvents;
			MainControlEvents.StateChange += StateChangeEvent;
			MainControlEvents.Throttle += this.ThrottleEvent;
			Logger = logger;
		}

		/// <summary>
		/// Relays state change events
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private void StateChangeEvent(object sender, ControlEventArgs args) {
			// Takes the same lock as RaiseAbort, so a relayed state change and a locally raised
			// abort are never delivered at the same time.
			lock (this) {
				var stateChange = StateChange;
				stateChange?.Invoke(sender, args);
			}
		}

		/// <summary>
		/// Relays throttle events
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private void ThrottleEvent(object sender, ThrottleEventArgs args) {
			Throttle?.Invoke(sender, args);
		}

		/// <summary>
		/// Raises the abort
		/// </summary>
		public void RaiseAbort() {
			lock (this) {
				if (MainControlEvents != null) {
					if (CurrentState != ControlEventArgs.State.Abort) {
						Logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Raising Abort");
						// The event goes out only on this wrapper, carrying the main object's
						// current state as the old state and Abort as the new one.
						this.StateChange?.Invoke(this, new ControlEventArgs(CurrentState, ControlEventArgs.State.Abort));
						Logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Abort Raised");
					}
				}
				else {
					Logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Skipping Raise Abort as MainControlEvents is null");
				}
			}
		}

		public void Dispose() {
			MainControlEvents.Throttle -= this.ThrottleEvent;
			MainControlEvents.StateChange -= this.StateChangeEvent;
			// Clearing the reference is what RaiseAbort's null check looks for; CurrentState must
			// not be read after this.
			MainControlEvents = null;
		}
	}
}
