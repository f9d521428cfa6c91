using System;
using System.Runtime.CompilerServices;
using Lannoto.Common.Tracing;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Terms;

namespace Lannoto.Store.Services.Server.Wcf
{
	/// <summary>
	/// One client session of a term based service. StartTerm authenticates the caller and starts a
	/// term in the term manager over a core of its own; every call goes to that term's core.
	/// ResumeTerm takes a started term back on a new session (the client replaced its channel),
	/// StopTerm ends it. A session that ends without StopTerm only lets go of its term, which the
	/// client's next session resumes or the manager purges once it stays idle.
	/// Every error reaches the client as a StoreServiceFault.
	/// </summary>
	public abstract class TermService<TTermData> : ITermControl, IHeartBeat
	{
		private readonly IAuthenticator authenticator;
		private readonly TermManager<TTermData> termManager;
		private ulong termToken;

		protected TermService(IAuthenticator authenticator, TermManager<TTermData> termManager)
		{
			this.authenticator = authenticator;
			this.termManager = termManager;
		}

		/// <summary>
		/// Starts the core of a new term; operationId is the operation the term belongs to.
		/// </summary>
		protected abstract TTermData StartCore(ServiceAuthDetails authDetails, TermParams startTermParams, out Guid operationId);

		protected virtual void OnTermStarted(TTermData termData, TermKey termKey)
		{
		}

		/// <summary>
		/// Ends the core's work before its term ends (the term data is disposed with the term).
		/// </summary>
		protected virtual void StopCore(TTermData termData, TermParams stopTermParams)
		{
		}

		protected virtual void HeartBeatCore(TTermData termData)
		{
		}

		public TermKey StartTerm(ServiceAuthDetails authDetails, TermParams startTermParams)
		{
			return Execute(() =>
			{
				if (termToken != 0)
				{
					throw new InvalidStateException("Term already started");
				}

				Authenticate(authDetails);

				var termData = StartCore(authDetails, startTermParams, out var operationId);
				var termKey = termManager.StartTerm(operationId, authDetails.JobId, termData, out _);
				OnTermStarted(termData, termKey);
				termToken = termKey;
				Tracer.Info($"Started term {termKey}", startTermParams, this);
				return termKey;
			});
		}

		public void ResumeTerm(ServiceAuthDetails authDetails, ulong token)
		{
			Execute(() =>
			{
				Authenticate(authDetails);

				// Only the job that started the term takes it back.
				if (!termManager.TryGetTermInfo(token, out var termInfo) || termInfo.JobId != authDetails.JobId)
				{
					throw new InvalidStateException("Term not found");
				}

				termToken = token;
				Tracer.Info($"Resumed term {termInfo.TermKey}", this);
			});
		}

		public void StopTerm(TermParams stopTermParams)
		{
			Execute(() =>
			{
				var termInfo = GetTermInfo();
				try
				{
					StopCore(termInfo.TermData, stopTermParams);
				}
				finally
				{
					termToken = 0;
					termManager.EndTerm(termInfo.TermToken);
					Tracer.Info($"Stopped term {termInfo.TermKey}", stopTermParams, this);
				}
			});
		}

		public void HeartBeat()
		{
			Execute(() =>
			{
				var termInfo = GetTermInfo();
				termInfo.SignalHeartbeat();
				HeartBeatCore(termInfo.TermData);
			});
		}

		/// <summary>
		/// Runs a call on the core of the session's term.
		/// </summary>
		protected T Call<T>(Func<TTermData, T> call, [CallerMemberName] string memberName = null)
		{
			return Execute(() => call(GetTermInfo().TermData), memberName);
		}

		protected void Call(Action<TTermData> call, [CallerMemberName] string memberName = null)
		{
			Execute(() => call(GetTermInfo().TermData), memberName);
		}

		/// <summary>
		/// A term that carries a token must carry the one registered for its job. The job workers
		/// give a token only to the job types SblAuthTokenManager lists, and the restore listings'
		/// location and realm sessions carry none (218's RestoreLocator opens them with a null
		/// token): such terms are not authenticated.
		/// </summary>
		private void Authenticate(ServiceAuthDetails authDetails)
		{
			if (authDetails.AuthToken != null)
			{
				authenticator.Authenticate(authDetails);
			}
		}

		private TermInfo<TTermData> GetTermInfo()
		{
			// A term that the manager purged (idle too long) is gone as well.
			if (termToken == 0 || !termManager.TryGetTermInfo(termToken, out var termInfo))
			{
				throw new InvalidStateException("Term not started");
			}

			return termInfo;
		}

		private T Execute<T>(Func<T> action, [CallerMemberName] string memberName = null)
		{
			try
			{
				return action();
			}
			catch (Exception ex)
			{
				WCFHelper.TransformException($"Failed to {memberName}", ex, this, memberName);
				throw;
			}
		}

		private void Execute(Action action, [CallerMemberName] string memberName = null)
		{
			Execute(() =>
			{
				action();
				return true;
			}, memberName);
		}
	}
}
