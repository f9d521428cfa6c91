/*
 * Extends the super-paranoid deadline in the options and, when the deadline moved, saves the
 * options through the saver; it logs either outcome with the deadline shown in local time.
 */
using System;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Ground.Providers.OptionSupport
{
	public class SuperParanoidProvider
	{
		private readonly ISuperParanoidOptions options;

		private readonly IOptionsSaver optionsSaver;

		/// <summary>
		/// Static, so every instance locks on the same object, and the extend-then-save sequence
		/// cannot interleave between instances that share one options object.
		/// </summary>
		private static readonly object superParanoidMonitor = new object();

		public SuperParanoidProvider(ISuperParanoidOptions options, IOptionsSaver optionsSaver)
		{
			this.options = options;
			this.optionsSaver = optionsSaver;
		}

		public void EnableSuperParanoid()
		{
			try
			{
				lock (superParanoidMonitor)
				{
					if (options.ExtendSuperParanoidEnabledUntil())
					{
						Tracer.Info("Enabling SUPER-PARANOID mode until " + options.SuperParanoidEnabledUntil.ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"), this);
						optionsSaver.SaveOptions(options);
					}
					else
					{
						Tracer.Info("SUPER-PARANOID mode is already enabled until " + options.SuperParanoidEnabledUntil.ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"), this);
					}
				}
			}
			catch (Exception exception)
			{
				// Failures from extending or saving are logged as a warning and not rethrown, so
				// callers are not told that the mode was not enabled.
				Tracer.Warn("Failed to enable SUPER-PARANOID mode", exception, this);
			}
		}
	}
}
