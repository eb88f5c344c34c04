/*
 * Holds one mission's mode, localized text, track, opponent and rewards, and records when it is
 * completed. Check is the only code here that sets isCompleted, and nothing in the class sets it
 * back to false.
 */
using Rewards;
using UnityEngine;
using Missions;

namespace Missions
{
	public class Mission : Dependable
	{
		public enum	Mode					{ Normal, TrickScore, Collect, Superman, Backflips, Rockets }

		public	Mode                    mode;
		public	string                  icon;
		public	string                  title							{ get { return Language.GetTranslatedText(m_title); }       set { m_title = value; } }
		/// <summary>
		/// Backflips missions pass the trackDesc backflip count as a format argument to the
		/// translation, so trackDesc must be set for that mode. Other modes translate the stored
		/// text alone.
		/// </summary>
		public	string                  description						{ get { return mode != Mode.Backflips ?
																				Language.GetTranslatedText(m_description) :
																				Language.GetTranslatedText(m_description, trackDesc.numBackflipsRequired.ToString()); }   set { m_description = value; } }
		public	TrackDescriptor         trackDesc;
		public	CareerOpponent          opponent;
		public	bool                    isCompleted                     { get;			private set; }
		public	RewardSet               rewards                         = new RewardSet();

		private	string                  m_title;
		private	string                  m_description;

		/// <summary>
		/// Marks the mission done only when areRequirementsFulfilled is true. Repeated calls after
		/// completion change nothing.
		/// </summary>
		public void Check()
		{
            if (!areRequirementsFulfilled) return;
            if (isCompleted) return;

            isCompleted = true;
        }
	}
}
