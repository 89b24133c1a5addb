using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Play;
using UnityEngine;
using UnityStandIn;
using Xunit;

// The stand-in world is global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the game as play does and works it as a user would.</summary>
    internal static class Game
    {
        public static readonly List<string> Log = new List<string>();

        static Game()
        {
            StandInDriver.EchoLog = false;
            Application.logMessageReceived += (message, stackTrace, type) => Log.Add(message);
        }

        /// <summary>Builds the scene on a data folder (a new one unless given), as a start of the program.</summary>
        public static string Start(string dataFolder = null, bool playerAccounts = false, string content = null)
        {
            dataFolder ??= Path.Combine(Path.GetTempPath(), "ward-tests", Guid.NewGuid().ToString("N"));
            Log.Clear();
            var options = new PlayOptions { DataFolder = dataFolder, PlayerAccounts = playerAccounts };
            if (content != null) options.ContentPath = content;
            SceneBuilder.Build(options);
            return dataFolder;
        }

        public static string Screen => StandInDriver.Screen();

        public static void Click(string name) => Assert.True(StandInDriver.Click(name), name + "\n" + Screen);

        public static void Type(string name, string text) => Assert.True(StandInDriver.Type(name, text), name);

        public static void Wait(float seconds) => StandInDriver.Wait(seconds);

        public static void Shows(string text) => Assert.Contains(text, Screen);

        public static void DoesNotShow(string text) => Assert.DoesNotContain(text, Screen);

        public static void Logged(string line) => Assert.Contains(Log, l => l.Contains(line));

        /// <summary>Runs frames until the game's own async call completes.</summary>
        public static T Await<T>(Task<T> task)
        {
            Await((Task)task);
            return task.Result;
        }

        public static void Await(Task task)
        {
            for (int i = 0; i < 100 && !task.IsCompleted; i++) StandInDriver.Step();
            task.Wait();
        }

        public static void Register(string user = "ann", string password = "Secret#123")
        {
            Type("Username", user);
            Type("Password", password);
            Click("Register");
        }

        public static void SignUp(string user = "ann", string name = "Ann", int role = 5)
        {
            Register(user);
            Type("PlayerName", name);
            Assert.True(StandInDriver.Choose("Role", role));
            Click("Save Details");
        }

        public static void EnterWard(string ward)
        {
            Click("Wards");
            Click(ward);
            Click("BeginWard");
            Wait(2f);
        }

        /// <summary>From the info panel through the opening and the first-time help to the tabs.</summary>
        public static void BeginCase()
        {
            Click("Begin Scenario");
            Click("Continue");
            if (Screen.Contains("[Resume Case]")) Click("Resume Case");
        }

        /// <summary>Cardiology case 1 to its complete panel: both questions right unless told otherwise.</summary>
        public static void PlayChestPain(string firstAnswer = "Inferior STEMI")
        {
            BeginCase();
            Click("I am");
            Click("Does it spread anywhere?");
            Click("Continue");
            Click("Continue");
            Click(firstAnswer);
            Click("Continue");
            Click("Continue");
            Click("Aspirin 300 mg");
            Click("Continue");
        }

        /// <summary>Cardiology case 2 to its complete panel, answered right.</summary>
        public static void PlayPalpitations()
        {
            BeginCase();
            Click("When did it start?");
            Click("Continue");
            Click("Continue");
            Click("Continue");
            Click("Atrial fibrillation");
            Click("Continue");
        }

        /// <summary>From the complete panel back to the main menu through the ward list.</summary>
        public static void LeaveToMenu()
        {
            Click("Ward");
            AnswerFeedback();
            Wait(2f);
            Click("DepartmentsBack");
        }

        /// <summary>A feedback prompt, if one is up, answered with text.</summary>
        public static void AnswerFeedback(string text = "Good case")
        {
            if (!Screen.Contains("PlayerFeedback:")) return;
            Type("Feedback", text);
            Click("FeedbackButton");
        }

        /// <summary>A wards file of one Cardiology ward whose cases each have the given number of one-line MCQs (answer "right").</summary>
        public static string Content(params int[] mcqsPerCase)
        {
            var json = new StringBuilder("{\"departments\":[{\"departmentName\":\"Cardiology\",\"cases\":[");
            for (int c = 0; c < mcqsPerCase.Length; c++)
            {
                json.Append(c > 0 ? "," : string.Empty)
                    .Append($"{{\"scenarioTitle\":\"Case {c + 1}\",\"openingSpeaker\":\"UI\",\"openingLine\":\"Hello\",\"mcqs\":[");
                for (int q = 0; q < mcqsPerCase[c]; q++)
                {
                    json.Append(q > 0 ? "," : string.Empty)
                        .Append($"{{\"questionText\":\"Q{q + 1}\",\"choices\":[\"right\",\"wrong\"],\"correctAnswerIndex\":0}}");
                }
                json.Append("]}");
            }
            string path = Path.Combine(Path.GetTempPath(), "ward-tests", Guid.NewGuid().ToString("N") + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json.Append("]}]}").ToString());
            return path;
        }

        /// <summary>A generated case: answers each MCQ with the given choice, then ends on the complete panel.</summary>
        public static void PlayGenerated(params string[] answers)
        {
            BeginCase();
            Click("Continue");
            foreach (string answer in answers)
            {
                Click(answer);
                Click("Continue");
            }
        }
    }
}
