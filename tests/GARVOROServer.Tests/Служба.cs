using System;
using System.Diagnostics;
using System.IO;

namespace Server.Тесты
{
    /// <summary>
    /// Служба, запущенная как у пользователя: mono-service с папкой реестра Mono и MONO_IOMAP=all
    /// </summary>
    class Служба : IDisposable
    {
        public readonly string Каталог = Path.Combine(Path.GetTempPath(), "garvoro-" + Guid.NewGuid().ToString("N"));
        public readonly int Порт = Сервер.СвободныйПорт();
        public readonly Process Процесс;

        public Служба(params string[] Устройства)
        {
            string Реестр = Path.Combine(Каталог, "registry", "LocalMachine", "software", "quanenix", "garvoro");
            Directory.CreateDirectory(Реестр);
            File.WriteAllText(Path.Combine(Реестр, "values.xml"),
                "<values><value name=\"Port\" type=\"int\">" + Порт + "</value><value name=\"TypeSync\" type=\"int\">1</value>" +
                "<value name=\"FolderForData\" type=\"string\">data</value></values>");
            Directory.CreateDirectory(Путь("data"));
            foreach (string Устройство in Устройства)
                Directory.CreateDirectory(Путь("data", Устройство.Split(';')[1]));
            File.WriteAllText(Путь("data", "devices.txt"), "#Soft;Serial;Login;Password;Company;ActivationCode\n" + string.Join("\n", Устройства) + "\n");

            ProcessStartInfo Запуск = new ProcessStartInfo("mono-service",
                "--no-daemon -d:" + Каталог + " -l:" + Путь("lock") + " " + typeof(Слушатель).Assembly.Location);
            Запуск.UseShellExecute = false;
            Запуск.EnvironmentVariables["MONO_IOMAP"] = "all";
            Запуск.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Каталог, "registry");
            Процесс = Process.Start(Запуск);
            for (int i = 0; !Сервер.Слушает(Порт) && i < 200; i++)
                System.Threading.Thread.Sleep(100);
        }

        public string Путь(params string[] Части)
        {
            return Path.Combine(Каталог, Path.Combine(Части));
        }

        /// <summary>
        /// Остановить, как это делает система: SIGTERM
        /// </summary>
        public bool Остановить()
        {
            Process.Start("kill", "-TERM " + Процесс.Id).WaitForExit();
            return Процесс.WaitForExit(20000);
        }

        public void Dispose()
        {
            if (!Процесс.HasExited)
                Процесс.Kill();
            try
            {
                Directory.Delete(Каталог, true);
            }
            catch { }
        }
    }
}
