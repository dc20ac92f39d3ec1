using Library.Network;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace StatOnline
{
    class Program
    {
        private static List<string> list = new List<string>();
        private static object listLock = new object();
        static void Main(string[] args)
        {
            Console.Write("Укажите доменную зону (.ru, .рф, .su): ");
            string zona = Console.ReadLine().Replace(".", "").ToLower().Trim();
            Console.Write("\nУкажите ns хостинга (ns1.jino.ru): ");
            string ns = Console.ReadLine().ToLower().Trim();
            Console.WriteLine("Получаем список доменов");
            string page = new BrowserTOR().get("https://statonline.ru/domains?tld=" + zona + "&dns=" + ns + "&sort_field=paid_till&page=1&order=DESC&rows_per_page=200", Encoding.Default, "statonline.ru").html;
            Match match = new Regex("<div +class=\"left_side\">Позиций: ([0-9]+)</div>").Match(page ?? "");
            if (!match.Success) {
                Console.WriteLine("Error ;(");
                return;
            }
            Int32 count = Int32.Parse(match.Groups[1].Value);
            ParameterizedThreadStart start = delegate (object numPage) { Parse(zona, ns, (int)numPage); Interlocked.Decrement(ref CountThread); };
            for (int x = 1; x <= (count + 199) / 200; x++) {
                Interlocked.Increment(ref CountThread);
                new Thread(start).Start(x);
                while (true) {
                    if (CountThread < 4)
                        break;
                    Thread.Sleep(150);
                }
                Thread.Sleep(350);
                if (x % 50 == 0) {
                    while (true) {
                        try {
                            lock (listLock) {
                                string[] temp = list.ToArray();
                                File.AppendAllLines("domain.txt", temp);
                                list = new List<string>();
                            }
                        }
                        catch {
                            Thread.Sleep(150);
                            continue;
                        }
                        break;
                    }
                }
            }

            WaitPotok(3);
            lock (listLock)
                File.AppendAllLines("domain.txt", list);
        }
        private static Int32 CountThread = 0;
        static List<nsInfo> GetNS(string zona, string domain) {
            var br = new BrowserTOR();
            var result =br.get("https://statonline.ru/dns?order=DESC&rows_per_page=4&sort_field=domains_count&tld=" + zona + "&search=" + domain, Encoding.Default, "statonline.ru", true);
            if (result == null || result.html == null) {
                Console.WriteLine("Error ;(");
                return null;
            }
            List<nsInfo> ns = new List<nsInfo>();
            foreach (Match match in new Regex("<ahref=\"/domains\\?[^\"]+\"[^\\>]+>([^\\<]+)</a></td><tdclass=\"b\">([0-9]+)</td>").Matches(Regex.Replace(result.html.Replace("&nbsp", ""), "[\n\r\t ]", ""))) {
                ns.Add(new nsInfo() { ns = match.Groups[1].Value.ToLower().Trim(), CountPage = (int.Parse(match.Groups[2].Value.ToLower().Trim()) / 200) });
            }
            return ns;

        }
        static void Parse(string zona = "ru", string dns = "jino.ru", int page = 1) {
            var br = new BrowserTOR();
            var result = br.get("https://statonline.ru/domains?tld="+ zona + "&dns=" + dns + "&sort_field=paid_till&page=" + page + "&order=DESC&rows_per_page=200", Encoding.Default, "statonline.ru", true);
            if (result == null || result.html == null) {
                while (true) {
                    try {
                        File.AppendAllText("error", "page: " + page + Environment.NewLine);
                    }
                    catch {
                        Thread.Sleep(150);
                        continue;
                    }
                    break;
                }

                return;
            }
            foreach (Match match in new Regex("<a +href=\"/whois\\?tld\\=[^\"]+\"[ \t\r\n]+title=\"Посмотреть WHOIS этого домена\"[^\\>]+\\>([^\\<]+)</a>").Matches(result.html)) {
                string temp = Regex.Replace(match.Groups[1].Value.ToLower(), "[^\\w0-9\\.\\-]", "");
                Console.WriteLine(page+"| " + temp);
                lock (listLock)
                    list.Add(temp);
            }


        }
        static void WaitPotok(int min = 3) {
            DateTime start = DateTime.Now;
            while (CountThread != 0) {
                if ((DateTime.Now - start).TotalMinutes > min)
                    break;
                Thread.Sleep(300);
            }
        }
    }
    public class nsInfo {
        public string ns { get; set; }
        public Int32 CountPage { get; set; }
    }
}
