/*
 * Runs the game through the statically imported Tests.Game helpers and checks its rules:
 * credential checks, sign-up and log-in errors, profile setup, answer scoring, resuming and
 * blocking wards, feedback prompts, merging cloud progress, and the percent and star maths. The
 * flow tests begin with Start and then act on the screen by control label. They assert on shown
 * text, log lines and PlayerPrefs keys such as dept_cardiology_case_0_correct. The string Start
 * returns can be passed to a later Start to reopen the same saved state.
 */
using System.Collections.Generic;
using Dalvania.ScenarioSimplified;
using UnityEngine;
using UnityStandIn;
using Xunit;
using static Tests.Game;

namespace Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Username rows are checked before password rows: "ann smith" fails on its space even
        /// though its password is valid. "ab" is 2 characters, below the minimum of 3. "secret#123"
        /// fails only for lacking an uppercase letter.
        /// </summary>
        [Theory]
        [InlineData("", "Secret#123", "Please enter a username.")]
        [InlineData("ab", "Secret#123", "Username must be 3–20 characters.")]
        [InlineData("ann smith", "Secret#123", "Username can only use letters, numbers, and . - @ _")]
        [InlineData("ann", "", "Please enter a password.")]
        [InlineData("ann", "Sh#1", "Password must be 8–30 characters.")]
        [InlineData("ann", "secret#123", "Password needs upper, lower, number, and symbol.")]
        public void Credentials_AreCheckedBeforeAnyRequest(string user, string password, string message)
        {
            Start();
            Register(user, password);
            Shows("Notification:\n  " + message);
            // PlayerDetails never appearing shows that rejected input never reached the profile
            // step.
            DoesNotShow("PlayerDetails:");
        }

        [Fact]
        public void AuthErrors_TakenUsernameAndWrongPassword()
        {
            Start();
            SignUp();
            Click("Sign Out");
            // Registering the default user again after signing out hits the account SignUp just
            // made.
            Register();
            Shows("That username is already taken.");
            // The log-in retry happens on the same form, so only the password needs typing.
            Type("Password", "Wrong#1234");
            Click("Log In");
            Shows("Username or password is incorrect.");
            Type("Password", "Secret#123");
            Click("Log In");
            Shows("Welcome Ann");
        }

        [Fact]
        public void ProfileSetup_ASecondNewAccountInOneSessionEntersItsOwnNameAndRole()
        {
            Start();
            SignUp();
            Click("Sign Out");
            // A blank name and a disabled Save show the details form is not prefilled from the
            // first account in the session.
            Register("sam");
            Shows("PlayerName: []");
            Shows("[Save Details] (disabled)");
            Type("PlayerName", "Sam");
            // Choose returns whether option 11 of Role could be picked.
            Assert.True(StandInDriver.Choose("Role", 11));
            Click("Save Details");
            Shows("Welcome Sam");
        }

        [Fact]
        public void Scoring_AnswerChangedAfterGoingBackCountsOnce()
        {
            Start();
            Click("Skip");
            EnterWard("Cardiology");
            PlayChestPain();
            Assert.Equal(2, PlayerPrefs.GetInt("dept_cardiology_case_0_correct"));

            // Rerunning the case with the same key proves the stored count is replaced rather than
            // added to, since it drops from 2 to 1.
            Start();
            Click("Skip");
            EnterWard("Cardiology");
            BeginCase();
            Click("I am");
            Click("Does it spread anywhere?");
            Click("Continue");
            Click("Continue");
            Click("Inferior STEMI");
            Click("Continue");
            Click("Continue");
            // Going back and answering Stable angina in place of Inferior STEMI must not add a
            // third asked question: the result is 1 correct of 2 asked.
            Click("Previous");
            Click("Continue");
            Click("Stable angina");
            Click("Continue");
            Click("Continue");
            Click("Aspirin 300 mg");
            Click("Continue");
            Assert.Equal(1, PlayerPrefs.GetInt("dept_cardiology_case_0_correct"));
            Assert.Equal(2, PlayerPrefs.GetInt("dept_cardiology_case_0_asked"));
        }

        [Fact]
        public void Scoring_DontAnswerIsNotCountedAndIsLastQuestionEndsTheCase()
        {
            Start();
            Click("Skip");
            Click("Wards");
            Click("Cardiology");
            Click("BeginWard");
            Wait(2f);
            PlayChestPain();
            Click("Next Patient");
            // After the first completed case the feedback prompt has to be answered before the
            // next patient.
            AnswerFeedback();
            Wait(2f);
            PlayPalpitations();
            Shows("Scenario Complete!");
            Click("Review");
            // 1/1 and the missing Question 2 show the case ended after its single counted
            // question.
            Shows("Questions Correct 1/1");
            Click("ResultContinue");
            Shows("[Results (tap to expand)]");
            Click("Results");
            Shows("**Test**");
            Shows("Potassium");
            Shows("Question 1 – Correct");
            DoesNotShow("Question 2");
        }

        [Fact]
        public void Scoring_PercentIsTruncated()
        {
            // Three generated questions let 2 of 3 give 66.67%, which must show as 66, not 67.
            Start(content: Content(3));
            Click("Skip");
            EnterWard("Cardiology");
            PlayGenerated("right", "right", "wrong");
            Click("Review");
            AnswerFeedback();
            Shows("66%");
            Shows("Questions Correct 2/3");
            // 66 divided by 20 per star, rounded down, gives 3 stars.
            Shows("(image: star) x3");
        }

        [Fact]
        public void WardLifecycle_ResumesAtTheSavedCaseAndBlocksAFinishedWard()
        {
            // The returned data is fed back at the next Start so progress survives a restart.
            string data = Start();
            SignUp();
            EnterWard("Cardiology");
            PlayChestPain();
            LeaveToMenu();

            Start(data);
            EnterWard("Cardiology");
            // Resuming lands on the second case, because the first was finished before leaving.
            Shows("Case 2");
            Shows("Palpitations");
            Shows("Bay 2");
            PlayPalpitations();
            Click("Next Patient");
            Wait(2f);
            Shows("Congratulations!");
            Click("Play Another Ward");
            Wait(2f);

            Click("Cardiology");
            Logged("'Cardiology' is fully complete — blocking re-entry.");
            Shows("You have completed all cases in this ward");
            DoesNotShow("BeforeYouBegin:");
            // The completed-ward notice clears within 3.1 seconds.
            Wait(3.1f);
            DoesNotShow("You have completed all cases in this ward");
        }

        [Fact]
        public void FeedbackPrompt_FirstMandatorySixthOptionalOthersNone()
        {
            Start(content: Content(1, 1, 1, 1, 1, 1, 1));
            SignUp();
            EnterWard("Cardiology");
            PlayGenerated("right");
            Click("Next Patient");
            // On the first completion feedback is mandatory, and whitespace alone does not enable
            // Resume.
            Shows("[Resume Case] (disabled)");
            Type("Feedback", "   ");
            Shows("[Resume Case] (disabled)");
            Type("Feedback", "First");
            Click("FeedbackButton");
            Wait(2f);

            // Cases 3 to 6 were finished elsewhere, so this one is the sixth completion.
            var ward = DepartmentManager.Instance.ActiveDepartment;
            for (int i = 2; i < 6; i++) DepartmentManager.Instance.MarkScenarioCompleted(ward, i);
            PlayGenerated("right");
            Click("Next Patient");
            // A Skip button marks the sixth completion's prompt as optional.
            Shows("[Skip]");
            Click("Skip");
            Wait(2f);
            // A count of 1 shows that skipping stored no feedback.
            Assert.Equal(1, Await(Object.FindFirstObjectByType<ProfileCloudSync>().GetFeedbackCount()));

            PlayGenerated("right");
            Click("Next Patient");
            // The seventh completion gets no prompt at all.
            DoesNotShow("PlayerFeedback:");
        }

        [Fact]
        public void CloudMerge_MoreDoneWinsTheIndexTieTakesTheLargerAndTheBetterScoreStays()
        {
            Start();
            SignUp();
            // Local Cardiology: progress 2, cases 0 and 1 done, with scores of 1 of 2 and 1 of 1.
            PlayerPrefs.SetInt("dept_cardiology_progress", 2);
            PlayerPrefs.SetInt("dept_cardiology_case_0_done", 1);
            PlayerPrefs.SetInt("dept_cardiology_case_1_done", 1);
            DepartmentManager.Instance.SaveScenarioScore(DepartmentManager.Instance.AllDepartmentConfigs[0].DepartmentData, 0, 1, 2);
            DepartmentManager.Instance.SaveScenarioScore(DepartmentManager.Instance.AllDepartmentConfigs[0].DepartmentData, 1, 1, 1);
            PlayerPrefs.SetInt("dept_respiratory_progress", 1);
            PlayerPrefs.SetInt("dept_respiratory_case_0_done", 1);

            // Cloud Cardiology claims index 5 but only case 0 done. Cloud respiratory ties local
            // with one done case, but a different one.
            var cloud = new DepartmentProgressCloudData();
            cloud.departments.Add(new DepartmentProgressEntry
            {
                departmentKey = "Cardiology",
                nextIndex = 5,
                cases = new List<CaseProgressEntry>
                {
                    new CaseProgressEntry { index = 0, done = true, hasScore = true, correct = 2, asked = 2 },
                    new CaseProgressEntry { index = 1, hasScore = true, correct = 0, asked = 1 }
                }
            });
            cloud.departments.Add(new DepartmentProgressEntry
            {
                departmentKey = "respiratory",
                nextIndex = 2,
                cases = new List<CaseProgressEntry> { new CaseProgressEntry { index = 1, done = true } }
            });
            var sync = Object.FindFirstObjectByType<ProfileCloudSync>();
            Await(sync.SaveDepartmentProgress(cloud));

            // Expected merge: Cardiology keeps local progress 2 because two done cases beat one.
            // Case 0 takes the cloud's 2 of 2 over 1 of 2. Case 1 keeps the local 1 of 1 over 0 of
            // 1. Respiratory ties, so it takes the larger index, 2, and gains case 1 as done.
            // "Cardiology" and "respiratory" both land on the same lowercase prefs keys.
            Await(DepartmentManager.Instance.SyncProgressFromCloudAsync());

            Assert.Equal(2, PlayerPrefs.GetInt("dept_cardiology_progress"));
            Assert.Equal(2, PlayerPrefs.GetInt("dept_cardiology_case_0_correct"));
            Assert.Equal(2, PlayerPrefs.GetInt("dept_cardiology_case_0_asked"));
            Assert.Equal(1, PlayerPrefs.GetInt("dept_cardiology_case_1_correct"));
            Assert.Equal(2, PlayerPrefs.GetInt("dept_respiratory_progress"));
            Assert.Equal(1, PlayerPrefs.GetInt("dept_respiratory_case_1_done"));
            DepartmentProgressCloudData saved = Await(sync.LoadDepartmentProgress());
            // Reloading still shows exactly two departments.
            Assert.Equal(2, saved.departments.Count);
        }

        [Theory]
        [InlineData(2, 3, 66)]
        [InlineData(3, 0, 0)]
        [InlineData(5, 4, 100)]
        [InlineData(-1, 4, 0)]
        public void ProgressRating_CompletionPercent(int done, int total, int percent)
        {
            // 2 of 3 truncates to 66. A total of 0 gives 0 rather than dividing by zero. 5 of 4 is
            // capped at 100. -1 done is floored to 0.
            Assert.Equal(percent, ProgressRating.GetCompletionPercent(done, total));
        }

        [Theory]
        [InlineData(100, 5)]
        [InlineData(99, 4)]
        [InlineData(19, 0)]
        [InlineData(250, 5)]
        public void ProgressRating_StarsPerTwentyPercent(int percent, int stars)
        {
            // One star per full 20%: 99 gives 4, 19 gives 0, and 250 is capped at 5.
            Assert.Equal(stars, ProgressRating.GetStarCountForPercent(percent));
        }
    }
}
