/*
 * Each test drives the whole game through the Game helpers, as a user would. It calls Start to
 * build the scene on a data folder, then clicks, types, chooses and waits on named controls. It
 * checks the rendered screen text, the captured log, PlayerPrefs or the cloud data read back
 * through ProfileCloudSync. Start with no argument makes a new temporary folder, so a test begins
 * with no saved state. Passing back the folder an earlier Start returned makes the second Start a
 * later launch on the same saved data.
 */
using System.IO;
using Dalvania.Departments;
using Unity.Services.Authentication;
using UnityEngine;
using UnityStandIn;
using Xunit;
using static Tests.Game;

namespace Tests
{
    /// <summary>One test per job in DESIGN.md, from the start as a user plays it.</summary>
    public class JobTests
    {
        [Fact]
        public void SignUpAndSignIn_RememberMeFillsTheUsernameAndAnErrorShowsBriefly()
        {
            Start();
            // A second manager, as a scene reload brings, leaves the first one alone.
            Object.Instantiate(AuthenticationManager.Instance.gameObject, AuthenticationManager.Instance.transform.parent);
            // Both fields are still empty, so logging in is refused with the username
            // notification. Two seconds of simulated time is enough for it to go, but 2.0 exactly
            // is not tested.
            Click("Log In");
            Shows("Notification:\n  Please enter a username.");
            Wait(2.1f);
            DoesNotShow("Notification:");

            Assert.True(StandInDriver.SetToggle("RememberMe", true));
            // Register uses the default user "ann" and password "Secret#123". The later login
            // types that same password, so the two defaults must stay in step.
            Register();
            Type("PlayerName", "Ann");
            Click("Save Details");
            Assert.DoesNotContain(Log, l => l.Contains("sign-up request failed"));
            Assert.False(PlayerPrefs.HasKey("auth_remember_password"));
            Click("Sign Out");
            Shows("Username: [ann]");
            Shows("Password: []");
            Type("Password", "Secret#123");
            Click("Log In");
            Shows("Welcome Ann");
        }

        [Fact]
        public void PlayerAccounts_SignsInThroughUnityAndAsksForTheProfile()
        {
            // The playerAccounts option selects the Unity Player Accounts sign-in path. A new
            // account then lands on the PlayerDetails panel to fill in its profile.
            Start(playerAccounts: true);
            Click("Skip");
            Click("Sign In");
            Logged("[PlayerAccounts] Signed in");
            Shows("PlayerDetails:");
            Assert.True(AuthenticationService.Instance.IsSignedIn);
        }

        [Fact]
        public void SecondStart_SignsInFromTheSavedSession()
        {
            // The returned data folder is kept so the second Start reuses the saved session
            // instead of getting a fresh folder.
            string data = Start();
            SignUp();

            Start(data);
            Shows("Welcome Ann");
            // The welcome panel must not appear at all on the second launch. The session alone is
            // expected to sign Ann in.
            DoesNotShow("Welcome:");
            Shows("[Sign Out]");
        }

        [Fact]
        public void Profile_NameAndRoleComeBackFromTheCloud()
        {
            Start();
            // Role index 8 in the Role dropdown is expected to come back from the cloud as
            // "Registrar". The log line at the end checks the name and role together after a fresh
            // login.
            SignUp(name: "Ann", role: 8);
            Shows("Welcome Ann");
            Click("Sign Out");
            Type("Username", "ann");
            Type("Password", "Secret#123");
            Click("Log In");
            Shows("Welcome Ann");
            Logged("Loaded existing profile from cloud: Ann / Registrar");
        }

        [Fact]
        public void SignOut_ReturnsToTheWelcomePanelAndClearsLocalProgress()
        {
            Start();
            SignUp();
            EnterWard("Cardiology");
            PlayChestPain();
            LeaveToMenu();

            Click("Sign Out");
            Shows("Welcome:");
            Assert.False(AuthenticationService.Instance.IsSignedIn);
            // Sign-out must also delete local case progress. Otherwise the next person on the
            // device would inherit the case-0 done flag.
            Assert.False(PlayerPrefs.HasKey("dept_cardiology_case_0_done"));
            // Skipping after sign-out continues as a guest. The menu must offer Sign In and no
            // longer offer Sign Out.
            Click("Skip");
            Shows("Main Menu");
            Shows("[Sign In]");
            DoesNotShow("[Sign Out]");
        }

        [Fact]
        public void ChooseWard_BeforeYouBeginThenTransitionThenScenarioInfo()
        {
            Start();
            // Skip enters as a guest, so no sign-up is needed to reach the wards.
            Click("Skip");
            Click("Wards");
            Click("Cardiology");
            Shows("BeforeYouBegin:");
            Click("BeginWard");
            // The transition is on screen straight after BeginWard. It is gone after two seconds
            // of waiting, when the first case's info panel shows.
            Shows("(Transition)");
            Wait(2f);
            DoesNotShow("(Transition)");
            Shows("Case 1");
            Shows("Chest Pain");
            Shows("Patient Assigned: / Bay 1");
        }

        [Fact]
        public void PlayCase_OpeningTabsExamineQuestionsToComplete()
        {
            Start();
            SignUp();
            EnterWard("Cardiology");
            Click("Begin Scenario");
            Shows("Nurse says:");
            Click("Continue");
            // The first-time help appears for a newly signed-up user. BeginCase in Game handles it
            // only when "Resume Case" is on screen, so other tests work whether or not it appears.
            Shows("FirstTimeInfo:");
            Click("Resume Case");
            Click("I am Ann, one of the team. Where is the pain?");
            Shows("Right in the middle of my chest");
            Click("Does it spread anywhere?");
            Click("Summary");
            Shows("Central, heavy chest pain. Radiates to the left arm and jaw.");
            Click("Observations");
            Shows("HR 104");
            Click("Continue");
            Shows("Listen to the heart");
            Logged("[AudioSource] Playing heart-sounds");
            Click("Continue");
            // Previous is disabled on the first question because there is nothing before it to go
            // back to.
            Shows("[Previous] (disabled)");
            Click("Inferior STEMI");
            Click("Continue");
            // Answering and continuing shows the ECG image. Previous must return to the same
            // image, not to the question.
            Shows("(image: ecg-inferior-stemi)");
            Click("Continue");
            Click("Previous");
            Shows("(image: ecg-inferior-stemi)");
            Click("Continue");
            Shows("[Inferior STEMI] #");
            Click("Continue");
            Click("Continue");
            Click("Aspirin 300 mg");
            Click("Continue");
            Shows("Scenario Complete!");
            Shows("[Next Patient]");
            // FindLast reads the most recent desktop-input line, so the check is that input is on
            // while the case is playing, whatever was logged earlier.
            Assert.Equal("[nonMobileInput] Desktop input on.", Log.FindLast(l => l.StartsWith("[nonMobileInput]")));
        }

        [Fact]
        public void ReviewCase_ResultAndRemarksPages()
        {
            Start();
            Click("Skip");
            EnterWard("Cardiology");
            PlayChestPain();
            Click("Review");
            AnswerFeedback();
            // Both questions answered right gives 2/2. That shows as 100% and five stars.
            Shows("100%");
            Shows("Questions Correct 2/2");
            Shows("(image: star) x5");
            Click("ResultContinue");
            // Opening question 2's remarks shows the aspirin answer, its explanation and its
            // pathway image. RemarksPrevious then goes back to the result page.
            Click("Question 2");
            Shows("Correct: Aspirin 300 mg");
            Shows("Give aspirin at once");
            Shows("(image: acs-pathway)");
            Click("RemarksPrevious");
            Shows("Questions Correct 2/2");
        }

        [Fact]
        public void Completion_SavesFlagScoreNextCaseAndPushesToTheCloud()
        {
            Start();
            SignUp();
            EnterWard("Cardiology");
            // Answering "Stable angina" gets the first of the two questions wrong. So the case is
            // stored as correct 1 of asked 2.
            PlayChestPain("Stable angina");

            Assert.Equal(1, PlayerPrefs.GetInt("dept_cardiology_case_0_done"));
            Assert.Equal(1, PlayerPrefs.GetInt("dept_cardiology_case_0_correct"));
            Assert.Equal(2, PlayerPrefs.GetInt("dept_cardiology_case_0_asked"));
            // The progress key holds the next case index: one finished case makes it 1, matching
            // nextIndex in the cloud.
            Assert.Equal(1, PlayerPrefs.GetInt("dept_cardiology_progress"));
            // Await steps frames (up to 100) until the async cloud load completes, then returns
            // its result.
            DepartmentProgressCloudData cloud = Await(Object.FindFirstObjectByType<ProfileCloudSync>().LoadDepartmentProgress());
            DepartmentProgressEntry cardiology = cloud.departments.Find(d => d.departmentKey == "cardiology");
            Assert.Equal(1, cardiology.nextIndex);
            Assert.True(cardiology.cases[0].done);
            Assert.Equal(1, cardiology.cases[0].correct);
        }

        [Fact]
        public void NextPatient_ToAllCompleteThenReviewAnotherWardReturnAndHome()
        {
            Start();
            Click("Skip");
            EnterWard("Cardiology");
            PlayChestPain();
            Click("Next Patient");
            AnswerFeedback();
            Wait(2f);
            // Next Patient, after the feedback prompt and a two-second transition, moves straight
            // to the ward's second case.
            Shows("Palpitations");
            PlayPalpitations();
            Click("Next Patient");
            Wait(2f);
            // After the second case, Next Patient shows the ward-complete panel instead of a third
            // case.
            Shows("Congratulations!");

            Click("Review Ward Progress");
            Shows("CHEST PAIN");
            Shows("1 / 1 Questions");
            Click("WardReviewBack");
            Shows("Congratulations!");
            Click("Play Another Ward");
            Wait(2f);
            Shows("Choose a ward");
            Click("Respiratory");
            Click("BeginWard");
            Wait(2f);
            Shows("Shortness of Breath");
            Click("Begin Scenario");
            // Leaving from inside a scenario must reach the main menu with the opening panel
            // closed, not left on screen behind it.
            Click("ScenarioHome");
            Wait(2f);
            Shows("MainMenu:");
            DoesNotShow("Opening:");
        }

        [Fact]
        public void ReturnToWard_FromTheCompletePanelShowsTheWardList()
        {
            Start();
            Click("Skip");
            EnterWard("Cardiology");
            PlayChestPain();
            Click("Ward");
            AnswerFeedback();
            Wait(2f);
            Shows("Choose a ward");
        }

        [Fact]
        public void FeedbackText_IsSavedUnderItsIndex()
        {
            string data = Start();
            SignUp();
            EnterWard("Cardiology");
            PlayChestPain();
            Click("Next Patient");
            // A signed-in player gets the feedback prompt on Next Patient. Resume Case is disabled
            // until it is answered.
            Shows("PlayerFeedback:");
            Shows("[Resume Case] (disabled)");
            Type("Feedback", "Loved the ECG");
            Click("FeedbackButton");
            Wait(2f);
            Shows("Palpitations");

            // The first file in the data folder's cloudsave directory is read as the saved cloud
            // data.
            string cloudFile = Directory.GetFiles(Path.Combine(data, "cloudsave"))[0];
            string saved = File.ReadAllText(cloudFile);
            Assert.Contains("\"Feedback_1\": \"\\u0022Loved the ECG\\u0022\"", saved);
            // The feedback count is 1 both in the cloud and in PlayerPrefs after one submission.
            Assert.Equal(1, Await(Object.FindFirstObjectByType<ProfileCloudSync>().GetFeedbackCount()));
            Assert.Equal(1, PlayerPrefs.GetInt("PlayerFeedbackCount"));
        }

        [Fact]
        public void MyProgress_GuestNoticeOverallBriefAndDepartmentDetail()
        {
            Start();
            Click("Skip");
            EnterWard("Cardiology");
            // A guest plays one case with one of two answers right, then returns to the main menu.
            PlayChestPain("Stable angina");
            LeaveToMenu();

            Click("My Progress");
            Shows("You are playing as a guest.");
            Click("Continue as Guest");
            // One of four cases across both wards is finished, giving 25% overall. Within
            // Cardiology it is 1 of 2 cases, giving 50%.
            Shows("25%");
            Shows("1/4 cases completed");
            Shows("(image: star)");
            Click("Brief Overview");
            Shows("[CARDIOLOGY | 50% | 1 / 2 Cases | (image: star) x2]");
            Shows("[RESPIRATORY | 0% | 0 / 2 Cases]");
            Click("CARDIOLOGY");
            Shows("CHEST PAIN");
            // The played case shows its 1 of 2 correct answers. An unplayed case shows 0 of its
            // question count.
            Shows("1 / 2 Questions");
            Shows("0 / 3 Questions");
            Click("DetailBack");
            Click("BriefBack");
            Click("Return to Menu");
            Shows("MainMenu:");
        }

        [Fact]
        public void ResetProgress_ClearsLocalAndCloud()
        {
            Start();
            SignUp();
            EnterWard("Cardiology");
            PlayChestPain();
            LeaveToMenu();

            Click("My Progress");
            Shows("1/4 cases completed");
            // The reset needs the confirmation click. It then clears the local progress key and
            // leaves the cloud department list empty, both checked below.
            Click("Reset Progress");
            Click("Yes, Reset");
            Shows("0/4 cases completed");
            Assert.False(PlayerPrefs.HasKey("dept_cardiology_progress"));
            DepartmentProgressCloudData cloud = Await(Object.FindFirstObjectByType<ProfileCloudSync>().LoadDepartmentProgress());
            Assert.Empty(cloud.departments);
        }

        [Fact]
        public void SignIn_MergesGuestProgressWithTheAccountsCloudProgress()
        {
            string data = Start();
            SignUp();
            EnterWard("Cardiology");
            PlayChestPain();
            LeaveToMenu();
            // Ann's Cardiology case is now saved in the cloud, and sign-out has cleared it
            // locally.
            Click("Sign Out");

            // The same folder is started again, and this time the player plays a Respiratory case
            // as a guest.
            Start(data);
            Click("Skip");
            EnterWard("Respiratory");
            BeginCase();
            Click("Have you had this before?");
            Click("Continue");
            Click("Continue");
            Click("Continue");
            Click("Hyperinflation");
            Click("Continue");
            Click("Nebulised salbutamol");
            Click("Continue");
            Click("Continue");
            LeaveToMenu();

            // Logging in after guest play must merge the two. The one cloud case plus the one
            // guest case give 2 of 4.
            Click("Sign In");
            Type("Username", "ann");
            Type("Password", "Secret#123");
            Click("Log In");
            Click("My Progress");
            Shows("2/4 cases completed");
        }

        [Fact]
        public void Analytics_LaunchStartCompleteAndFeedbackEvents()
        {
            Start();
            // Game_launched is logged during Start itself, before any input.
            Logged("[Analytics] Game_launched");
            Click("Skip");
            EnterWard("Cardiology");
            PlayChestPain();
            Logged("[Analytics] Case_started caseName=Chest Pain departmentName=Cardiology");
            Logged("[Analytics] Case_completed caseName=Chest Pain departmentName=Cardiology");
            Click("Review");
            AnswerFeedback();
            Logged("[Analytics] Feedback_submitted caseName=Chest Pain departmentName=Cardiology");
        }

        [Fact]
        public void WorldObject_TheBaySignLeadsToTheNextBayOnlyOnceTheCaseIsComplete()
        {
            Start();
            Click("Skip");
            EnterWard("Cardiology");
            PlayChestPain();
            Click("Review");
            AnswerFeedback();
            Click("Continue");
            Click("Finish");
            // Once the case is finished, the bay sign offers the next patient. The world taps
            // check that only a hit on the sign starts a transition.
            Shows("+ Next patient");
            // A tap at (10, 10) is expected to miss the sign, so no transition starts.
            StandInDriver.Tap(10f, 10f);
            DoesNotShow("(Transition)");
            Wait(12f);
            // After 12 seconds of waiting, a tap at (960, 540) hits the sign and leads to the next
            // case.
            StandInDriver.Tap(960f, 540f);
            Wait(2f);
            Shows("Palpitations");

            BeginCase();
            // The same tap during an unfinished case must not start a transition. The case's own
            // buttons stay usable.
            StandInDriver.Tap(960f, 540f);
            DoesNotShow("(Transition)");
            Click("When did it start?");
        }

        [Fact]
        public void Link_OpensItsUrl()
        {
            Start();
            Click("Skip");
            // The second argument picks which part of the About text is clicked. Only the second
            // click is expected to open the link.
            Assert.True(StandInDriver.ClickText("About", 2));
            Assert.DoesNotContain(Log, l => l.Contains("OpenURL"));
            Assert.True(StandInDriver.ClickText("About", 9));
            Logged("[Application] OpenURL https://example.org/ward-training");
        }

        [Fact]
        public void Settings_SliderValueDropdownEventsAndDefaults()
        {
            Start();
            Click("Skip");
            Click("Settings");
            Assert.True(StandInDriver.Slide("Volume", 7.6f));
            // The slider keeps 7.6 while the number shown under it reads 8.
            Shows("Volume: 7.6 (0..10)\n  8\n");
            Assert.True(StandInDriver.Choose("Quality", 2));
            // Option index 2 of the Quality dropdown is shown as High. Restore Defaults sets
            // volume 5 and Medium quality.
            Shows("Graphics quality: High");
            Click("Restore Defaults");
            Shows("Volume: 5 (0..10)\n  5\n");
            Shows("Graphics quality: Medium");
        }

        [Fact]
        public void DesktopInput_OffAtStartAndAgainOnReturnHome()
        {
            Start();
            // Desktop input is switched off exactly once while the scene is built.
            Assert.Single(Log, l => l == "[nonMobileInput] Desktop input off.");
            Click("Skip");
            EnterWard("Cardiology");
            // The log is cleared here so the last-line check below sees only what returning home
            // logs.
            Log.Clear();
            Click("Begin Scenario");
            Click("ScenarioHome");
            Wait(2f);
            Logged("[DepartmentManager] Returning home.");
            Assert.Equal("[nonMobileInput] Desktop input off.", Log[Log.Count - 1]);
        }
    }
}
