/*
 * Pairs an activity with a current count and a maximum whose value selects the mode: 0 is open
 * (count only), -1 is marquee (no count) and a positive value bounds the progress. From these it
 * derives remaining amount, fraction, percentage and completion, and renders text either as plain
 * counts or through ByteQuantityFormatter. The static ActivityProgress class names the two special
 * maximums and wraps the constructors. ActivityProgressTracer accepts progress reports, prefixes
 * the formatted activity text and writes each line at verbose level to a trace source.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Common.Utils.Progressing
{
	public struct ActivityProgress< TActivity > : IActivityProgress< TActivity >
	{
		private TActivity			_activity;
		public double				Current;
		public double				Maximum;

		/// <summary>
		/// Leaving out maximum gives 0, so the progress starts in open mode.
		/// </summary>
		public			ActivityProgress( TActivity activity, double current, double maximum = 0 )
		{
			_activity = activity;
			Current = current;
			Maximum = maximum;
		}

		/// <summary>
		/// Starts in marquee mode, with current 0 and maximum -1.
		/// </summary>
		public			ActivityProgress( TActivity activity )
			: this( activity, (double)0, (double)-1 ) {}

		public TActivity			Activity	=> _activity;

		public double				Remaining
		{
			get
			{
				// Unbounded modes report infinity; bounded, Current 30 with Maximum 100 gives 70.
				if ( !HasUpperBound )
					return Double.PositiveInfinity;
				return Maximum - Current;
			}
		}

		public bool					IsOpen		=> Maximum == (double)0;

		public bool					IsMarquee	=> Maximum == (double)-1;

		public bool					HasUpperBound	=> Maximum > (double)0;

		public double				Fraction
		{
			get
			{
				// Open and marquee return 0 instead of dividing by 0 or -1; Current 25 with
				// Maximum 200 gives 0.125.
				if ( IsOpen || IsMarquee )
					return (double)0.0;
				return Current / Maximum;
			}
		}

		public double				Percentage	=> Fraction * (double)100;

		public bool					IsComplete	=> HasUpperBound && Current >= Maximum;

		/// <summary>
		/// Rejects a negative current, any non-positive maximum other than 0 or -1, and a current
		/// above a positive maximum.
		/// </summary>
		public void					Validate()
		{
			if ( Current < (double)0 )
				throw new ArgumentOutOfRangeException( nameof( Current ), Current, "Negative current value" );

			if ( !IsOpen && !IsMarquee && !HasUpperBound )
				throw new ArgumentOutOfRangeException( nameof( Maximum ), Maximum, "Invalid maximum value" );

			if ( HasUpperBound && Current > Maximum )
				throw new ArgumentOutOfRangeException( nameof( Current ), Current, $"Current exceeds maximum {Maximum}" );
		}

		/// <summary>
		/// Bounded progress is filled to its maximum. Unbounded progress that has counted, say
		/// Current 7, gets Maximum 7 and so becomes bounded at 100%. With no count, both values
		/// become 1.
		/// </summary>
		public void					Complete()
		{
			if ( HasUpperBound )
				Current = Maximum;
			else
			if ( Current > (double)0 )
				Maximum = Current;
			else
				Maximum = Current = (double)1;
		}

		public string				ToQuantityString()
		{
			if ( !HasUpperBound )
			{
				// Any unbounded maximum that is not open, marquee included, shows only the
				// activity text and no count.
				if ( !IsOpen )
					return _activity?.ToString() ?? String.Empty;
				return FormattableString.Invariant( $"{Current,15:N0}" );
			}
				
			return FormattableString.Invariant( $"{Current,15:N0} / {Maximum,15:N0}  {Fraction,5:P0}" );
		}

		public string				ToByteQuantityString()
		{
			if ( !HasUpperBound )
			{
				if ( !IsOpen )
					return _activity?.ToString() ?? String.Empty;
				return Lannoto.Common.Core.ByteQuantityFormatter.ApplyTabular( $"{Current,12}" );
			}

			return Lannoto.Common.Core.ByteQuantityFormatter.ApplyTabular( $"{Current,12} / {Maximum,12}  {Fraction,5:P0}" );
		}

		public string				ToString( Formats format )
		{
			switch ( format )
			{
				case Formats.Quantity: return ToQuantityString();
				case Formats.ByteQuantity: return ToByteQuantityString();
				// Unrecognised formats fall back to ToString, which gives the quantity form.
				default: return ToString();
			}
		}

		public override string		ToString() => ToQuantityString();
	}

	public static class ActivityProgress
	{
		public const double			SpecialValue_Marquee = (double)-1;
		public const double			SpecialValue_Open = (double)0;

		public static ActivityProgress< TActivity > Create< TActivity >
			( TActivity activity, double current, double maximum = 0 )
		{
			return new ActivityProgress< TActivity >( activity, current, maximum );
		}

		public static ActivityProgress< TActivity > Create< TActivity >
			( TActivity activity )
		{
			return new ActivityProgress< TActivity >( activity );
		}
	}



	public sealed class ActivityProgressTracer< TActivity >
		:	IProgress< IActivityProgress< TActivity > >
		,	IProgress< ActivityProgress< TActivity > >
		,	IProgress< TimedProgress< TActivity > >
	{
		private readonly Func< TActivity, string >			_formatActivity;

		public readonly Tracing.Sources.ITraceSource		Tracer;
		public readonly Formats								Format;

		public				ActivityProgressTracer( Formats format, Func< TActivity, string > formatActivity = null, Tracing.Sources.ITraceSource tracer = null )
		{
			Format = format;
			// The default formatter returns null for a null activity, and Report then leaves out
			// the prefix.
			_formatActivity = formatActivity ?? ((TActivity activity) => activity?.ToString());
			// Without an explicit tracer, the source of the current trace context is captured
			// once, at construction.
			Tracer = tracer ?? Tracing.Contexts.TraceContext.Current.Source;
		}

		public void			Report( IActivityProgress< TActivity > progress )
		{
			StringBuilder		sb = new StringBuilder();
			var					activityStr = _formatActivity( progress.Activity );

			// The "activity: " prefix is left out when the formatted activity is null or empty.
			if ( !String.IsNullOrEmpty( activityStr ) )
			{
				sb.Append( activityStr );
				sb.Append( ": " );
			}
			
			sb.Append( progress.ToString( Format ) );
			Tracer.Verbose( sb.ToString(), this );
		}
		
		public void			Report( ActivityProgress< TActivity > progress )
		{
			// Both typed overloads convert to the interface and share the one formatting path.
			Report( (IActivityProgress< TActivity >)progress );
		}

		public void			Report( TimedProgress< TActivity > progress )
		{
			Report( (IActivityProgress< TActivity >)progress );
		}
	}
}
