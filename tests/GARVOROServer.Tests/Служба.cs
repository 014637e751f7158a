/*
 * Runs the built GARVOROServer.exe as a separate mono-service process instead of in-process, and
 * reuses Сервер for folders, port and helpers. Settings are written as Mono's file-based registry
 * in values.xml under the test folder. The process finds them through MONO_REGISTRY_PATH.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Server.Тесты
{
    /// <summary>
    /// Служба, запущенная как у пользователя: mono-service с папкой реестра Mono и MONO_IOMAP=all
    /// </summary>
    class Служба : Сервер
    {
        public readonly Process Процесс;

        public Служба(int ТипСинхронизации, string Web1CURL, params string[] Устройства)
        {
            Подготовить(Устройства);
            // The folder values are relative; -d: makes the test folder the service's working
            // directory, so data and orders resolve inside it.
            string Реестр = Путь("registry", "LocalMachine", "software", "quanenix", "garvoro");
            Directory.CreateDirectory(Реестр);
            File.WriteAllText(Path.Combine(Реестр, "values.xml"),
                "<values><value name=\"Port\" type=\"int\">" + Порт + "</value><value name=\"TypeSync\" type=\"int\">" + ТипСинхронизации + "</value>" +
                "<value name=\"FolderForData\" type=\"string\">data</value><value name=\"FolderForOrders\" type=\"string\">orders</value>" +
                "<value name=\"Web1CURL\" type=\"string\">" + Web1CURL + "</value></values>");

            ProcessStartInfo Запуск = new ProcessStartInfo("mono-service",
                "--no-daemon -d:" + Каталог + " -l:" + Путь("lock") + " " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GARVOROServer.exe"));
            Запуск.UseShellExecute = false;
            Запуск.EnvironmentVariables["MONO_IOMAP"] = "all";
            Запуск.EnvironmentVariables["MONO_REGISTRY_PATH"] = Путь("registry");
            Процесс = Process.Start(Запуск);
            // Waits up to about ten seconds for the service to accept connections.
            Ждать(() => Слушает(Порт));
        }

        public Служба(params string[] Устройства) : this(1, "", Устройства)
        {
        }

        /// <summary>
        /// Остановить, как это делает система: SIGTERM
        /// </summary>
        public bool Остановить()
        {
            // Waits for the kill command itself, then up to 20 seconds for the service to exit,
            // and returns whether it did.
            Process.Start("kill", "-TERM " + Процесс.Id).WaitForExit();
            return Процесс.WaitForExit(20000);
        }

        public override void Dispose()
        {
            // Kills the process if Остановить was not called or did not stop it, before the base
            // class deletes the folder.
            if (!Процесс.HasExited)
                Процесс.Kill();
            base.Dispose();
        }
    }
}
