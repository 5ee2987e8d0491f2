/*
 * Probes a fixed list of hosts in parallel and counts how many give any HTTP response at all. Each
 * probe is a fresh GET without keep-alive, with a random query string and no caching. Its own
 * timer abandons a request that runs past the timeout plus half a second. The static constructor
 * sets process-wide TLS and connection-limit options before the first probe.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CalvoNo.Engine
{
    /// <summary>
    ///  Проверка связности: GET-запросы к целям, цель доступна при любом ответе сервера
    ///  (по редиректам не идём). Результат — сколько целей ответило.
    /// </summary>
    public static class Connectivity
    {
        public static readonly string[] Targets =
        {
            "https://discord.com",
            "https://gateway.discord.gg",
            "https://cdn.discordapp.com",
            "https://www.youtube.com",
            "https://redirector.googlevideo.com",
            "https://i.ytimg.com"
        };

        static Connectivity()
        {
            // TLS 1.2/1.3 — старые .NET по умолчанию на SSL3/TLS1.0.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            // These ServicePointManager settings are global and also apply to every other
            // HttpWebRequest in the process.
            ServicePointManager.DefaultConnectionLimit = 32;
        }

        /// <returns>Сколько целей открылось.</returns>
        public static async Task<int> CountReachableAsync(int timeoutMs = 5000)
        {
            var results = await Task.WhenAll(Targets.Select(t => ProbeAsync(t, timeoutMs)));
            // The count ranges from 0 to Targets.Length.
            return results.Count(ok => ok);
        }

        private static async Task<bool> ProbeAsync(string url, int timeoutMs)
        {
            // HttpWebRequest без KeepAlive: у каждой цели своё соединение.
            var req = (HttpWebRequest)WebRequest.Create(url + "/?pz=" + Guid.NewGuid().ToString("N").Substring(0, 8));
            req.Method = "GET";
            req.AllowAutoRedirect = false;  // редиректом считался бы и провайдерский блок-лист
            req.KeepAlive = false;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

            var work = Task.Run(async () =>
            {
                try
                {
                    (await req.GetResponseAsync()).Dispose();
                    return true;   // 2xx/3xx
                }
                catch (WebException we) when (we.Response != null)
                {
                    we.Response.Dispose();
                    return true;   // 4xx/5xx — сервер ответил: DPI в этом не повинен
                }
                catch { return false; }
            });

            // Waits 500 ms beyond the request timeout; if the task still hasn't finished, the
            // request is aborted and the probe reports false without waiting for the task.
            if (await Task.WhenAny(work, Task.Delay(timeoutMs + 500)) != work)
            {
                try { req.Abort(); } catch { }
                return false;
            }
            // The task has already completed here, so Result does not block.
            return work.Result;
        }
    }
}
