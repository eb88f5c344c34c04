/*
 * Unit tests for LocalScores, which holds one score per board and treats a lower score as better,
 * so a lower score replaces the held one. SetUp builds a fresh LocalScores before each test, and
 * TearDown deletes any blob files the held scores still point at, so tests share no state. The
 * tests cover several behaviours: moving a temporary blob file into a persisted path when a score
 * is added, and deleting the old persisted file when a better score replaces it. They also cover
 * saving to and loading from a stream, adding from plain values or from a Highscore, removal,
 * comparison and the uploaded flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Drasania;
using Drasania.Net;
using SharpUnit;
using UnityEngine;
using Score = Drasania.Net.LocalScores.Score;

public class LocalScores_Test : TestCase
{
	/// <summary>
	/// The LocalScores under test, named with a verbatim identifier so it can read like the
	/// keyword. SetUp replaces it for each test, and TestSerializer replaces it with the loaded
	/// instance, which TearDown then cleans up.
	/// </summary>
	private LocalScores @this = null;

	public LocalScores_Test()
	{
	}
	
	/// <summary>
	/// Each read calls Paths.CreateTempFile, so every use yields a new temporary file. Tests read
	/// it once per AddScore so that each score gets its own blob, and TestDeleteBlobFile expects
	/// the file to exist straight away.
	/// </summary>
	public string blobFilePath {
		get {
			return Paths.CreateTempFile();
		}
	}
	
	public override void SetUp()
	{
		this.@this = new LocalScores();
	}
	
	public override void TearDown()
	{
		// Only blob files that still exist are deleted, because a replaced score's file may
		// already be gone. This keeps persisted blobs from outliving the test.
		foreach (Score s in @this) {
			if (File.Exists(s.blobFilePath)) {
				s.DeleteBlobFile();
			}
		}
		
		@this = null;
	}
	
	[UnitTest]
	public void TestPersistBlobFile() {
		// Adding a temp blob file 
		string blobFilePath = this.blobFilePath;
		// The path is kept in a local so the assertion below can compare it with the path the
		// returned Score ends up holding.
		Score s = @this.AddScore(new List<string>() { "-boardId-" }, new List<string>() { "-boardName-" }, false, blobFilePath, 3000);
		// .. and the blob file should now have been moved/persisted into some permanent path
		Assert.False(s.blobFilePath == blobFilePath, "Blob file was not moved/persisted");
		// The persisted copy must exist at its new path, not just have a different name.
		Assert.True(File.Exists(s.blobFilePath), "Blob file does not exist");
		
		// Adding a lower score, with its respective blob file
		s = @this.AddScore(new List<string>() { "-boardId-" }, new List<string>() { "-boardName-" }, false, this.blobFilePath, 2000);
		// .. the blob file of the better score should exist
		Assert.True(File.Exists(s.blobFilePath), "The blob file of the better score does not exist");
	}
	
	[UnitTest]
	public void TestDeleteBlobFile() {
		string blobFilePath = this.blobFilePath;
		// Paths.CreateTempFile must already have made the file, or the later check that AddScore
		// removed it would pass for the wrong reason.
		Assert.True(File.Exists(blobFilePath));
		
		// Add the score which will persist the blob file
		Score s = @this.AddScore(new List<string>() { "-boardId-" }, new List<string>() { "-boardName-" }, false, blobFilePath, 3000);
		// This temporary file should be deleted when the blob file has been persisted
		Assert.False(File.Exists(blobFilePath), "TEMP blob file was not deleted");
		
		// Make sure the persisted blob file exists
		blobFilePath = s.blobFilePath;
		// The old persisted path is held in the local because s is reassigned below and the old
		// file must still be checked afterwards.
		Assert.True(File.Exists(blobFilePath));
		// Add a better score => the persisted blob file of the old score should be deleted
		s = @this.AddScore(new List<string>() { "-boardId-" }, new List<string>() { "-boardName-" }, false, this.blobFilePath, 2000);
		// 2000 beats 3000 under the lower-is-better rule, so the replaced score's persisted file
		// is expected to be gone.
		Assert.False(File.Exists(blobFilePath), "Persisted blob file was not deleted when better score arrived");
	}
	
	[UnitTest]
	public void TestSerializer()
	{
		// Set up the LocalScores
		this.@this.AddScore(new List<string>() { "-boardId0-" }, new List<string>() { "-boardName0-" }, false, this.blobFilePath, 3000);
		// The extra 100 is the secondary score, checked after the round trip as
		// sms2.secondaryScore.Value.
		Score sms = this.@this.AddScore(new List<string>() { "-boardId1-" }, new List<string>() { "-boardName1-" }, false, this.blobFilePath, 2000, 100);
		// Passes null for the secondary score and one played user id; after reload both must come
		// back as null and that same id.
		Score s = this.@this.AddScore(new List<string>() { "-boardId2-" }, new List<string>() { "-boardName2-" }, false, this.blobFilePath, 1000, null, new List<string>() { "-playedUserId-" });
		// Adds 200 more boards, ids 3 to 202, with scores 2000 to 2199, so the saved set holds 203
		// scores and the timing asserts measure a non-trivial size.
		for (int i = 0; i < 200; ++i) {
			this.@this.AddScore(new List<string>() { "-boardId" + (3 + i) + "-" }, new List<string>() { "-boardName" + (3 + i) + "-" }, false, this.blobFilePath, 2000 + i, null, new List<string>() { "-playedUserId-" });
		}
		
		// temporary values
		var blobFilePath1 = sms.blobFilePath;
		// Persisted paths are captured before reload so the loaded scores can be checked to point
		// at the same blob files.
		var blobFilePath2 = s.blobFilePath;
		// Set after adding so the reload can show whether this field survives; the checks below
		// expect null.
		s.passedUserIds = new List<string>() { "-userId1-", "-userId2-", "-userId3-", "-userId4-"};
		
		// Define required variables
		string filePath = Path.Combine(Paths.DocumentsPath, "localscores_test_serialize.txt");
		DateTime start;
		double elapsed;
		Stream inputStream;
		
		// Save
		start = DateTime.Now;
		// The stream is closed before FileInfo reads the length and before Load opens the same
		// file, so the written data is complete.
		Stream outputStream = File.Open(filePath, FileMode.OpenOrCreate);
		@this.Save(outputStream);
		outputStream.Close();
		// ..
		elapsed = DateTime.Now.Subtract(start).TotalMilliseconds;
		Debug.Log("Saved " + 200 + " LocalScores in " + elapsed + " ms and the file is " + new FileInfo(filePath).Length + " bytes");
		// The bound is 100 ms of wall-clock time, measured with DateTime.Now around opening,
		// saving and closing.
		Assert.True(elapsed < 100, "Saving LocalScores took too long: " + elapsed + " ms");
		Assert.True(File.Exists(filePath));
		
		// Load
		start = DateTime.Now;
		inputStream = File.Open(filePath, FileMode.Open);
		// Load returns a new LocalScores that replaces the field, so the checks below and TearDown
		// work on the reloaded instance.
		@this = LocalScores.Load(inputStream);
		inputStream.Close();
		// ..
		elapsed = DateTime.Now.Subtract(start).TotalMilliseconds;
		Debug.Log("Loaded " + 200 + " LocalScores in " + elapsed + " ms");
		Assert.True(elapsed < 100, "Loading LocalScores took too long: " + elapsed + " ms");
		
		// Check
		Assert.Equal(200 + 3, @this.Count);
		Score sms2 = @this.GetScore("-boardId1-");
		Assert.NotNull(sms2);
		Assert.Equal("-boardName1-", sms2.boardNames[0]);
		Assert.Equal(blobFilePath1, sms2.blobFilePath);
		Assert.Equal(2000, sms2.score);
		Assert.Equal(100, sms2.secondaryScore.Value);
		// sms was added without played user ids, and null must survive the round trip rather than
		// turn into a list.
		Assert.Null(sms2.playedUserIds);
		Assert.Null(sms2.passedUserIds);
		Score s2 = @this.GetScore("-boardId2-");
		Assert.NotNull(s2);
		Assert.Equal("-boardName2-", s2.boardNames[0]);
		Assert.Equal(blobFilePath2, s2.blobFilePath);
		Assert.Equal(1000, s2.score);
		Assert.Equal("-playedUserId-", s2.playedUserIds[0]);
		Assert.Null(s2.secondaryScore);
		Assert.Null(s2.passedUserIds);
		// passedUserIds are not serialized!
		
		// Make sure there is no pending data for this test
		File.Delete(filePath);
	}
	
	[UnitTest]
	public void TestAddAndGetScore() {
		// Add new score
		@this.AddScore(new List<string>() { "-boardId-" }, new List<string>() { "-boardName-" }, false, this.blobFilePath, 3000);
		Assert.Equal(1, @this.Count);
		Assert.Equal(3000, @this.GetScore("-boardId-").score);
		// Add same score
		@this.AddScore(new List<string>() { "-boardId-" }, new List<string>() { "-boardName-" }, false, this.blobFilePath, 3000);
		// Re-adding an equal score keeps a single entry per board id.
		Assert.Equal(1, @this.Count);
		Assert.Equal(3000, @this.GetScore("-boardId-").score);
		// Add lower score
		@this.AddScore(new List<string>() { "-boardId-" }, new List<string>() { "-boardName-" }, false, this.blobFilePath, 4000);
		// 4000 is worse than 3000, so the held score stays.
		Assert.Equal(1, @this.Count);
		Assert.Equal(3000, @this.GetScore("-boardId-").score);
		@this.AddScore(new List<string>() { "-boardId-" }, new List<string>() { "-boardName-" }, false, this.blobFilePath, 1000);
		Assert.Equal(1, @this.Count);
		// 1000 beats 3000 and takes its place; the count stays 1.
		Assert.Equal(1000, @this.GetScore("-boardId-").score);
		
		// Add new score
		@this.AddScore(new List<string>() { "-boardId2-" }, new List<string>() { "-boardName2-" }, false, this.blobFilePath, 8000);
		Assert.Equal(2, @this.Count);
		Assert.Equal(1000, @this.GetScore("-boardId-").score);
		Assert.Equal(8000, @this.GetScore("-boardId2-").score);
		// Add higher score
		@this.AddScore(new List<string>() { "-boardId2-" }, new List<string>() { "-boardName2-" }, false, null, 500);
		// The replacement above passes a null blob path, and the add still succeeds.
		Assert.Equal(2, @this.Count);
		Assert.Equal(1000, @this.GetScore("-boardId-").score);
		Assert.Equal(500, @this.GetScore("-boardId2-").score);
		
		// Test non existing scores
		Assert.Null(@this.GetScore("-noboardid-"));
	}
	
	[UnitTest]
	public void TestAddHighscore() {
		// Add new score
		@this.AddScore(new List<string>() { "-boardId-" }, new List<string>() { "-boardName-" }, false, new Highscore("-userId-", null, null, null, null, null, 3000));
		// The same rules hold when the score comes from a Highscore; its last argument becomes the
		// stored score.
		Assert.Equal(1, @this.Count);
		Assert.Equal(3000, @this.GetScore("-boardId-").score);
		// Add same score
		Assert.Null(@this.AddScore(new List<string>() { "-boardId-" }, new List<string>() { "-boardName-" }, false, new Highscore("-userId-", null, null, null, null, null, 3000)));
		// The line above expects AddScore to return null for a score equal to the held one, while
		// the count and value stay unchanged.
		Assert.Equal(1, @this.Count);
		Assert.Equal(3000, @this.GetScore("-boardId-").score);
		// Add lower score
		@this.AddScore(new List<string>() { "-boardId-" }, new List<string>() { "-boardName-" }, false, new Highscore("-userId-", null, null, null, null, null, 4000));
		Assert.Equal(1, @this.Count);
		Assert.Equal(3000, @this.GetScore("-boardId-").score);
		@this.AddScore(new List<string>() { "-boardId-" }, new List<string>() { "-boardName-" }, false, new Highscore("-userId-", null, null, null, null, null, 1000));
		Assert.Equal(1, @this.Count);
		Assert.Equal(1000, @this.GetScore("-boardId-").score);
		
		// Add new score
		@this.AddScore(new List<string>() { "-boardId2-" }, new List<string>() { "-boardName-" }, false, new Highscore("-userId-", null, null, null, null, null, 8000));
		Assert.Equal(2, @this.Count);
		Assert.Equal(1000, @this.GetScore("-boardId-").score);
		Assert.Equal(8000, @this.GetScore("-boardId2-").score);
		// Add higher score
		@this.AddScore(new List<string>() { "-boardId2-" }, new List<string>() { "-boardName-" }, false, new Highscore("-userId-", null, null, null, null, null, 500));
		Assert.Equal(2, @this.Count);
		Assert.Equal(1000, @this.GetScore("-boardId-").score);
		Assert.Equal(500, @this.GetScore("-boardId2-").score);
	}
	
	[UnitTest]
	public void TestRemoveScore() {
		// Initialize
		Score s1 = @this.AddScore(new List<string>() { "-boardId-" }, new List<string>() { "-boardName-" }, false, new Highscore("-userId-", null, null, null, null, null, 3000));
		Assert.Equal(1, @this.Count);
		Assert.Equal(3000, @this.GetScore("-boardId-").score);
		@this.AddScore(new List<string>() { "-boardId2-" }, new List<string>() { "-boardName-" }, false, new Highscore("-userId-", null, null, null, null, null, 5000));
		Assert.Equal(2, @this.Count);
		Assert.Equal(5000, @this.GetScore("-boardId2-").score);
		
		// Remove the first score
		Assert.True(@this.RemoveScore(s1));
		// RemoveScore returns true and drops only the given score; the other board remains.
		Assert.Equal(1, @this.Count);
		Assert.Equal(5000, @this.GetScore("-boardId2-").score);
		// Remove the already removed score
		Assert.False(@this.RemoveScore(s1));
	}
	
	[UnitTest]
	public void TestComparator() {
		// Initialize
		Score s1 = @this.AddScore(new List<string>() { "-boardId-" }, new List<string>() { "-boardName-" }, false, new Highscore("-userId-", null, null, null, null, null, 3000));
		// The checks below expect CompareTo to order by score with the lower first, so 2000
		// against 3000 gives a negative result.
		Score s2 = @this.AddScore(new List<string>() { "-boardId2-" }, new List<string>() { "-boardName2-" }, false, new Highscore("-userId-", null, null, null, null, null, 2000));
		
		// Score2 higher than Score1
		Assert.True(s2.CompareTo(s1) < 0);
		Assert.False(s2.CompareTo(s1) > 0);
		Assert.False(s2.CompareTo(s1) == 0);
		
		Score s3 = @this.AddScore(new List<string>() { "-boardId3-" }, new List<string>() { "-boardName3-" }, false, new Highscore("-userId-", null, null, null, null, null, 2000));
		Score s4 = @this.AddScore(new List<string>() { "-boardId4-" }, new List<string>() { "-boardName4-" }, false, new Highscore("-userId-", null, null, null, null, null, 2000));
		
		// Score4 = Score3
		Assert.False(s4.CompareTo(s3) < 0);
		Assert.False(s4.CompareTo(s3) > 0);
		// Equal scores on different boards compare as 0, so the board id does not break the tie.
		Assert.True(s4.CompareTo(s3) == 0);
		
		// Score5 < Score4
		Highscore s5 = new Highscore("-userId-", null, null, null, null, null, 5000);
		// CompareTo also accepts a Highscore: 2000 against 5000 gives a negative result.
		Assert.True(s4.CompareTo(s5) < 0);
		Assert.False(s4.CompareTo(s5) > 0);
		Assert.False(s4.CompareTo(s5) == 0);
		
		// Score6 = Score4
		Highscore s6 = new Highscore("-userId-", null, null, null, null, null, 2000);
		Assert.False(s4.CompareTo(s6) < 0);
		Assert.False(s4.CompareTo(s6) > 0);
		// An equal Highscore gives 0, matching the Score-to-Score case.
		Assert.True(s4.CompareTo(s6) == 0);
	}

	[UnitTest]
	public void TestSetUploaded() {
		// Add blob score and test the initial state of 'uploaded'
		Score s1Sec100 = @this.AddScore(new List<string>() { "-boardId-" }, new List<string>() { "-boardName-" }, false, this.blobFilePath, 3000);
		Assert.Equal(1, @this.Count);
		Assert.Equal(3000, @this.GetScore("-boardId-").score);
		// A newly added score starts with uploaded false.
		Assert.False(@this.GetScore("-boardId-").uploaded);
		
		// Change score and test the value of 'uploaded'
		s1Sec100.uploaded = true;
		// Setting the flag on the Score returned by AddScore is visible through GetScore.
		Assert.True(@this.GetScore("-boardId-").uploaded);
	}
}
