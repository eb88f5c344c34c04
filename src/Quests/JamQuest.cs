/*
 * Describes a quest with an id, translated title, requirement text and rewards, and tracks
 * completion. Check sets isCompleted once the requirements are fulfilled, and nothing here resets
 * it.
 */
using UnityEngine;

namespace Quests
{
	public class JamQuest : Dependable
	{
		public	string                  id;
		public	string                  title							{ get { return Language.GetTranslatedText(m_title); } set { m_title = value; } }
		/// <summary>
		/// Joins requirement descriptions with newlines and skips null or empty ones, so no blank
		/// lines appear. For example, "A", "" and "B" give "A\nB". With no non-empty descriptions
		/// the result is an empty string.
		/// </summary>
		public	string                  requirementDescription			{ get {
																			string requirementDescriptionString = string.Empty;
																			foreach (Requirement requirement in requirements)
																			{
																				if (requirement.description.IsNullOrEmpty()) continue;

																				if (!requirementDescriptionString.IsNullOrEmpty())
																				{
																					requirementDescriptionString += "\n";
																				}
																				requirementDescriptionString += requirement.description;
																			}
																			return requirementDescriptionString;
																		}}
		public	bool                    isCompleted                     { get;			private set; }
		public	Rewards.RewardSet       rewards                         = new Rewards.RewardSet();
		
		private string                  m_title;
		
		public void Check()
		{
            if (!areRequirementsFulfilled) return;
            if (isCompleted) return;

            isCompleted = true;
        }
	}
}
