/*
 * Folds several weighted sub-activities into one composite progress and sends a copy of it to a
 * listener after each report. Each activity's scale factor is its weight divided by the sum of all
 * weights. The composite maximum is the sum of each maximum times its factor, and each report adds
 * its scaled forward movement to the composite current under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Common.Utils.Progressing
{
	public sealed class CompositeProgressTracker< TActivity >
	:	IProgress< ActivityProgress< TActivity > >
	{
		private sealed class Contribution
		{
			public readonly double	Maximum;
			public readonly double	ScaleFactor;
			public double			LastCurrent = 0;

			public			Contribution( double maximum, double scaleFactor )
			{
				Maximum = maximum;
				ScaleFactor = scaleFactor;
			}
		}

		public class ContributionInfo
		{
			public readonly TActivity	Activity;
			public readonly double		Maximum;
			public readonly double		Weight;

			public				ContributionInfo( TActivity activity, double maximum, double weight )
			{
				Activity = activity;
				Maximum = maximum;
				Weight = weight;
			}
		}

		private			ActivityProgress< TActivity >
									_compositeActivity;
		private readonly IProgress< ActivityProgress< TActivity > >
									_compositeProgressListener;

		private readonly object		_mutex = new object();
		
		private readonly IEqualityComparer< TActivity >
									_activityEqualityComparer;
		
		private readonly Dictionary< TActivity, Contribution >
									_contributions;
		
		public					CompositeProgressTracker
			(	ContributionInfo[]									contribInfos
			,	TActivity											compositeActivity
			, 	IProgress< ActivityProgress< TActivity > >			compositeProgressListener
			, 	IEqualityComparer< TActivity >						activityEqualityComparer = null )
		{
			_activityEqualityComparer = activityEqualityComparer ?? EqualityComparer< TActivity >.Default;

			_contributions = new Dictionary< TActivity, Contribution >( contribInfos.Length, _activityEqualityComparer );
			double		compositeMaximum = 0;
			var			sumWeights = contribInfos.Sum( ( ContributionInfo con ) => con.Weight );
			
			foreach ( var contribInfo in contribInfos )
			{
				// For maxima 100 and 50 with weights 1 and 3, the factors are 0.25 and 0.75, and
				// the composite maximum is 25 + 37.5 = 62.5.
				var		c = new Contribution( contribInfo.Maximum, contribInfo.Weight / sumWeights );
				// A repeated activity makes Add throw.
				_contributions.Add( contribInfo.Activity, c );
				compositeMaximum += contribInfo.Maximum * c.ScaleFactor;
			}

			_compositeActivity = ActivityProgress.Create( compositeActivity, 0, compositeMaximum );
			_compositeProgressListener = compositeProgressListener;
		}

		public void					Report( ActivityProgress< TActivity > newProgress )
		{
			// An activity not given at construction makes the indexer throw.
			var			contrib = _contributions[ newProgress.Activity ];
			
			if ( newProgress.Maximum != contrib.Maximum )
				throw new ArgumentException( $"Progress maximum should be {contrib.Maximum}, progress: " + newProgress.ToString( Formats.Quantity ) );

			
			ActivityProgress< TActivity >	progressSnapshot;
			
			lock ( _mutex )
			{
				// Only forward movement counts: a lower or repeated current adds nothing and
				// leaves LastCurrent unchanged. So if the second activity above reports 20, then
				// 10, then 30, the composite gains 15, then 0, then 7.5.
				var			currentDelta = newProgress.Current - contrib.LastCurrent;
				
				if ( currentDelta > (double)0 )
				{
					_compositeActivity.Current += currentDelta * contrib.ScaleFactor;
					contrib.LastCurrent = newProgress.Current;
				}
				
				progressSnapshot = _compositeActivity;
			}

			// The snapshot is a struct copy taken inside the lock, so the listener is called
			// outside the lock with a consistent value.
			_compositeProgressListener.Report( progressSnapshot );
		}
	}
}
