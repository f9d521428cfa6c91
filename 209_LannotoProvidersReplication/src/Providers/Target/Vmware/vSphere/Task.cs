using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>Represents the Task object.</summary>
	public class Task : ExtensibleManagedObject
	{
		/// <summary>Task.info</summary>
		/// <remarks>
		/// <para>The task information.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public TaskInfo info { get { TaskInfo val = GetProperty<TaskInfo>("info"); if (val == null) throw new Exception("could not find task info"); return val; } }

		/// <summary>Task.CancelTask</summary>
		/// <remarks>
		/// <para>Cancel the task.</para>
		/// <para>The task should be in one of the following states: -<br/>pending<br/>running<br/></para>
		/// <para>In the event of failure, a fault will be recorded in the <see cref="TaskInfo.error">TaskInfo.error</see> property.<br/>The fault that may be set is one of the following.</para>
		///		<list type="table">
		///			<listheader><term>Fault name/class</term>	<description>Condition</description></listheader>
		///			<item><term><c>InvalidState</c></term>
		///				<description>Task is in a non cancelable state.</description>
		///			</item>
		///		</list>
		/// <para>In addition to the faults listed above, this method may throw the fault defined for <see cref="VimPortType.CancelTask">VimPortType::CancelTask </see></para>
		/// <para>If the task state was running then the request for cancellation will return success after it has been recorded by the Task. In this case, the client must <see cref="PropertyCollector.WaitForUpdates">WaitForUpdates</see> on the task state to be error or success.</para>
		/// </remarks>
		public void Cancel() { session.Invoke(x => x.CancelTask(mor)); }

		/// <summary>Waits for this task to finish.</summary>
		public void Wait() { Wait(null); }

		/// <summary>Waits for this task to finish, optionally reporting progress periodically along the way.</summary>
		public void Wait(Action<int> progress)
		{
			// The old value starts at 0 because 0 is reported before the loop. A task whose
			// progress stays at 0 or is never set therefore produces no duplicate callbacks.
			int old = 0;
			// Exceptions thrown by the progress callback are swallowed here and at every other
			// call, so a faulty reporter can never abort the wait.
			try { if (progress != null) progress(0); } catch { }
			object tmp;
			bool finished = false;
			while (!finished)
			{
				// State, error and progress are read in one round trip per poll, so all three
				// values come from the same snapshot of the task.
				var props = GetProperties(new[] { "info.state", "info.error", "info.progress" });
				// A missing state maps to the enum default. Whatever that value is, it lands in
				// the default branch and ends the wait rather than looping forever.
				switch (props["info.state"] == null ? default(TaskInfoState) : (TaskInfoState)props["info.state"])
				{
					case TaskInfoState.queued:
					case TaskInfoState.running:
						// A missing progress counts as 0. For example, a running task without a
						// progress value keeps the last reported number and triggers no new
						// callback.
						int progress_ = (tmp = props["info.progress"]) == null ? 0 : (int)tmp;
						// The callback fires only when the percentage changes. Polling a task that
						// stays at 40 for a minute reports 40 once.
						if(progress_ != old)
							try { old = progress_;
							if (progress != null) progress(progress_);
							} catch { }
						// The task is polled every 500 ms, so a wait adds up to half a second of
						// latency after the server finishes.
						Thread.Sleep(500);
						break;
					// An error state ends the wait with an exception. Its message is a code
					// prefix, a separator, and the server's localized fault text when one is
					// present.
					case TaskInfoState.error:
						throw new Exception("ALTERR_VMWARETASKHELPER_003|^|" + ((tmp = props["info.error"]) != null ? ((LocalizedMethodFault)tmp).localizedMessage : "No errors from vSphere"));
					// Every other state, including success, ends the loop and is treated as
					// completion.
					default:
						finished = true;
						break;
				}
			}
			// 100 is reported only on a non-error finish. An error throws before this line is
			// reached.
			try { if (progress != null) progress(100); } catch { }
		}

		/// <summary>Waits for this task to finish, and then returns whatever result it has.</summary>
		public T WaitAndGetResult<T>() { return WaitAndGetResult<T>(null); }

		/// <summary>Waits for this task to finish, optionally reporting progress periodically along the way, and then returns whatever result it has.</summary>
		public T WaitAndGetResult<T>(Action<int> progress)
		{
			// This method uses the same polling scheme as Wait, with info.result added to each
			// request.
			int old = 0;
			try { if (progress != null) progress(0); } catch { }
			object tmp;
			// The last poll's properties are kept outside the loop so the result can be read after
			// success without another round trip.
			Dictionary<string, object> props = null;
			bool finished = false;
			while (!finished)
			{
				// The result is fetched on every poll, so the value returned comes from the same
				// read that saw the final state.
				props = GetProperties(new[] { "info.state", "info.result", "info.error", "info.progress" });
				switch (props["info.state"] == null ? default(TaskInfoState) : (TaskInfoState)props["info.state"])
				{
					case TaskInfoState.queued:
					case TaskInfoState.running:
						int progress_ = (tmp = props["info.progress"]) == null ? 0 : (int)tmp;
						if(progress_ != old)
							try { old = progress_;
							if (progress != null) progress(progress_);
							} catch { }
						Thread.Sleep(500);
						break;
					case TaskInfoState.error:
						// The error prefix here differs from the one in Wait, so the two paths can
						// be told apart by the message code.
						throw new Exception("ALTERR_VMWARETASKHELPER_001|^|" + ((tmp = props["info.error"]) != null ? ((LocalizedMethodFault)tmp).localizedMessage : "No errors from vSphere"));
					default:
						finished = true;
						break;
				}
			}
			try { if (progress != null) progress(100); } catch { }
			object obj;
			// A task with no result yields default(T), for example null for a reference type. A
			// result of a different type fails the cast with InvalidCastException.
			return (obj = props["info.result"]) == null ? default(T) : (T)obj;
		}

		/// <summary>Construct a Task (not to be confused with <see cref="ManagedObject.Construct">ManagedObject.Construct</see>).</summary>
		public Task(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// Only references of type Task are accepted. Every operation wrapper builds its return
			// value through this constructor.
			switch (mor.type)
			{
				case "Task":
					/* ok */
					break;
				default:
					throw new InvalidCastException("Task");
			}
		}
	}
}
