/*
 * Checks that TurboNet.UpdateLocalScoresWithNation brings each stored local score's board id and
 * board name lists in line with a target nation and region. Each test fills a LocalScores with
 * three scores and then calls the update with the target. The scores start either from bare
 * one-entry lists or from lists built by BoardId for some starting nation and region. AssertScores
 * then checks every score, deriving the expected national and regional entries from each score's
 * first board id and name.
 */
using SharpUnit;
using System.Collections.Generic;
using Drasania.Net;

public class LocalScoresNation_Test : TestCase
{
	public LocalScoresNation_Test() {}

	public override void SetUp() {}
	
	public override void TearDown() {}
	
	[UnitTest]
	public void TestAddNationAndRegion() {

		// One Highscore instance is shared by every score, and AssertScores never looks at it, so
		// only the board lists matter to the outcome.
		Highscore highscore = new Highscore("userId", "facebookId", "twitterId", "twitterHandle", "name", "username", 100, null);

		LocalScores localScores = new LocalScores();
		// These scores start with a single board id and name each, so the expected count of 4
		// shows that the update supplies the full set of boards rather than only appending a
		// national and a regional entry to the one that is there.
		localScores.Add(new LocalScores.Score("a", new List<string>{"a"}, new List<string>{"Name A"}, highscore));
		localScores.Add(new LocalScores.Score("b", new List<string>{"b"}, new List<string>{"Name B"}, highscore));
		localScores.Add(new LocalScores.Score("c", new List<string>{"c"}, new List<string>{"Name C"}, highscore));

		Nation nation = Nation.GetNation("SE");
		Region region = nation.GetRegion("vsterbottencounty");

		TurboNet.UpdateLocalScoresWithNation(localScores, nation, region);

		AssertScores(localScores, nation, region, 3);
	}

	[UnitTest]
	public void TestAddNation() {

		Highscore highscore = new Highscore("userId", "facebookId", "twitterId", "twitterHandle", "name", "username", 100, null);

		LocalScores localScores = new LocalScores();
		localScores.Add(new LocalScores.Score("a", new List<string>{"a"}, new List<string>{"Name A"}, highscore));
		localScores.Add(new LocalScores.Score("b", new List<string>{"b"}, new List<string>{"Name B"}, highscore));
		localScores.Add(new LocalScores.Score("c", new List<string>{"c"}, new List<string>{"Name C"}, highscore));

		// With a nation and no region, AssertScores requires exactly one national board and no
		// regional board in every score.
		Nation nation = Nation.GetNation("AF");
		Region region = null;

		TurboNet.UpdateLocalScoresWithNation(localScores, nation, region);

		AssertScores(localScores, nation, region, 2);
	}

	[UnitTest]
	public void TestAddRegion() {

		Highscore highscore = new Highscore("userId", "facebookId", "twitterId", "twitterHandle", "name", "username", 100, null);

		LocalScores localScores = new LocalScores();

		Nation nation = Nation.GetNation("SE");
		Region region = null;
		// The starting lists come from the same BoardId builders that AssertScores uses for its
		// expected values, here for Sweden with no region.
		BoardId[] boardIds = { new BoardId("a"), new BoardId("b"), new BoardId("c") };
		foreach (BoardId boardId in boardIds) {
			List<string> boardIdList = boardId.GetBoardIdList(nation, region);
			List<string> boardNameList = boardId.GetBoardNameList(boardId.id, nation, region);
			localScores.Add(new LocalScores.Score(boardId.id, boardIdList, boardNameList, highscore));
		}

		nation = Nation.GetNation("SE");
		region = nation.GetRegion("vsterbottencounty");

		TurboNet.UpdateLocalScoresWithNation(localScores, nation, region);

		AssertScores(localScores, nation, region, 4);
	}

	[UnitTest]
	public void TestOverrideNationAndRegion() {

		Highscore highscore = new Highscore("userId", "facebookId", "twitterId", "twitterHandle", "name", "username", 100, null);

		LocalScores localScores = new LocalScores();

		// The starting boards belong to another nation and region. AssertScores compares every
		// national and regional id against the new nation and region, and the count of 4 rules out
		// extra entries, so any board left over from the old pair fails the test.
		Nation nation = Nation.GetNation("US");
		Region region = nation.GetRegion("alabama");
		BoardId[] boardIds = { new BoardId("a"), new BoardId("b"), new BoardId("c") };
		foreach (BoardId boardId in boardIds) {
			List<string> boardIdList = boardId.GetBoardIdList(nation, region);
			List<string> boardNameList = boardId.GetBoardNameList(boardId.id, nation, region);
			localScores.Add(new LocalScores.Score(boardId.id, boardIdList, boardNameList, highscore));
		}

		nation = Nation.GetNation("SE");
		region = nation.GetRegion("vsterbottencounty");

		TurboNet.UpdateLocalScoresWithNation(localScores, nation, region);

		AssertScores(localScores, nation, region, 4);
	}

	[UnitTest]
	public void TestMixOverrideAndAdd() {

		Highscore highscore = new Highscore("userId", "facebookId", "twitterId", "twitterHandle", "name", "username", 100, null);

		LocalScores localScores = new LocalScores();

		Nation nation = Nation.GetNation("US");
		Region region = nation.GetRegion("alabama");
		BoardId[] boardIds = { new BoardId("a"), new BoardId("b"), new BoardId("c") };
		foreach (BoardId boardId in boardIds) {
			List<string> boardIdList = boardId.GetBoardIdList(nation, region);
			List<string> boardNameList = boardId.GetBoardNameList(boardId.id, nation, region);
			localScores.Add(new LocalScores.Score(boardId.id, boardIdList, boardNameList, highscore));
		}

		// This second group has no nation or region at all, so the update must replace boards on
		// the first three scores and add them on the last three, ending with the same count for
		// all six.
		boardIds = new[] { new BoardId("e"), new BoardId("f"), new BoardId("g") };
		foreach (BoardId boardId in boardIds) {
			List<string> boardIdList = boardId.GetBoardIdList(null, null);
			List<string> boardNameList = boardId.GetBoardNameList(boardId.id, null, null);
			localScores.Add(new LocalScores.Score(boardId.id, boardIdList, boardNameList, highscore));
		}

		nation = Nation.GetNation("SE");
		region = nation.GetRegion("vsterbottencounty");

		TurboNet.UpdateLocalScoresWithNation(localScores, nation, region);

		AssertScores(localScores, nation, region, 4);
	}

	[UnitTest]
	public void TestRemoveNationAndRegion() {

		Highscore highscore = new Highscore("userId", "facebookId", "twitterId", "twitterHandle", "name", "username", 100, null);

		LocalScores localScores = new LocalScores();

		Nation nation = Nation.GetNation("SE");
		Region region = nation.GetRegion("vsterbottencounty");
		BoardId[] boardIds = { new BoardId("a"), new BoardId("b"), new BoardId("c") };
		foreach (BoardId boardId in boardIds) {
			List<string> boardIdList = boardId.GetBoardIdList(nation, region);
			List<string> boardNameList = boardId.GetBoardNameList(boardId.id, nation, region);
			localScores.Add(new LocalScores.Score(boardId.id, boardIdList, boardNameList, highscore));
		}

		nation = null;
		region = null;

		TurboNet.UpdateLocalScoresWithNation(localScores, nation, region);

		// Clearing both nation and region strips the national and regional boards, leaving the two base
		// boards per score.
		AssertScores(localScores, nation, region, 2);
	}

	[UnitTest]
	public void TestRemoveRegion() {

		Highscore highscore = new Highscore("userId", "facebookId", "twitterId", "twitterHandle", "name", "username", 100, null);

		LocalScores localScores = new LocalScores();

		Nation nation = Nation.GetNation("SE");
		Region region = nation.GetRegion("vsterbottencounty");
		BoardId[] boardIds = { new BoardId("a"), new BoardId("b"), new BoardId("c") };
		foreach (BoardId boardId in boardIds) {
			List<string> boardIdList = boardId.GetBoardIdList(nation, region);
			List<string> boardNameList = boardId.GetBoardNameList(boardId.id, nation, region);
			localScores.Add(new LocalScores.Score(boardId.id, boardIdList, boardNameList, highscore));
		}

		nation = Nation.GetNation("SE");
		// Keeping the nation but dropping the region should remove only the regional board,
		// leaving 3 per score.
		region = null;

		TurboNet.UpdateLocalScoresWithNation(localScores, nation, region);

		AssertScores(localScores, nation, region, 3);
	}

	/// <summary>
	/// The id and name lists must both have the given length and stay aligned by index, because
	/// each id is checked together with the name at the same position.
	/// </summary>
	private void AssertScores(LocalScores localScores, Nation nation, Region region, int numBoardsPerScore) {

		// The counts come from the board-id builders: the base boards (a board and its all-time
		// board from GetBoardIdList), plus one national board when a nation is given, plus one
		// regional board when a region is also given.
		foreach (LocalScores.Score score in localScores) {

			// One extra for each nation and region
			Assert.Equal(numBoardsPerScore, score.boardIds.Count);
			// Names are counted separately, so a name list that is out of step with its id list
			// fails here.
			Assert.Equal(numBoardsPerScore, score.boardNames.Count);

			// Score should not be marked as uploaded
			Assert.True(!score.uploaded);

			// Check not null
			BoardId boardId = new BoardId(score.boardIds[0]);
			// The first entry is taken as the base board, and the national and regional ids and
			// names are derived from it. For example, a base name X and a nation named Y give the
			// expected national name "X Y".
			string boardName = score.boardNames[0];
			int numNationsFound = 0;
			int numRegionsFound = 0;
			for (int i=0; i < score.boardIds.Count; i++) {

				Assert.True(score.boardIds[i] != null);
				Assert.True(score.boardNames[i] != null);

				// Each id is parsed back into a BoardId, so that its own IsNation and IsRegion
				// checks decide which kind of board it is.
				BoardId boardIdMutation = new BoardId(score.boardIds[i]);

				if (boardIdMutation.IsNation()) {
					Assert.True(boardIdMutation.id == boardId.GetNationalId(nation));
					Assert.True(score.boardNames[i] == (boardName + " " + nation.name));
					numNationsFound++;
				}

				if (boardIdMutation.IsRegion()) {
					Assert.True(boardIdMutation.id == boardId.GetRegionalId(nation, region));
					Assert.True(score.boardNames[i] == (boardName + " " + region.name));
					numRegionsFound++;
				}
			}

			// Should only exist if they should
			Assert.True((nation == null) ? (numNationsFound == 0) : (numNationsFound == 1));
			// Dereferencing nation.name and region.name above only happens for boards recognised
			// as national or regional, which these counts then require to match whether a nation
			// and region were given.
			Assert.True((region == null) ? (numRegionsFound == 0) : (numRegionsFound == 1));
		}
	}
}
