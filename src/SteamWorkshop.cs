/*
 * Looks up Steam Workshop mods, either by scraping the community browse page or by posting to the
 * public published-file-details API, and returns them as WorkshopItem values. Search decides
 * between the two paths: a numeric ID or a community link goes through Id and Detail, while free
 * text is fetched and then scraped by ParseSearch. Every network call goes through Request, which
 * adds the size cap, the timeouts and the cancellation mapping. Errors reach the caller as
 * exceptions whose messages are meant for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PalworldHost
{
    public class SteamWorkshop
    {
        /// <summary>
        /// Sends a POST with a form-encoded body when data is non-null, otherwise a GET, and
        /// returns the whole response text. Each read or write may take 25 seconds, and a linked
        /// token caps the whole call at 30 seconds by aborting the request.
        /// </summary>
        public static async Task<string> Request(string url, string data, CancellationToken cancel)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "PalworldHost/1.1";
            req.AutomaticDecompression = (DecompressionMethods.GZip | DecompressionMethods.Deflate);
            req.Timeout = 25000;
            req.ReadWriteTimeout = 25000;
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                timeout.CancelAfter(30000);
                using (timeout.Token.Register(() => req.Abort()))
                {
                    // Aborting surfaces as a WebException. The catch maps it to
                    // OperationCanceledException if the caller cancelled, or to a timeout message
                    // if only the 30-second limit fired; any other failure is rethrown unchanged.
                    try
                    {
                        if (data != null)
                        {
                            req.Method = "POST";
                            req.ContentType = "application/x-www-form-urlencoded";
                            byte[] body = Encoding.UTF8.GetBytes(data);
                            req.ContentLength = body.Length;
                            using (Stream requestStream = await req.GetRequestStreamAsync())
                            {
                                await requestStream.WriteAsync(body, 0, body.Length);
                            }
                        }
                        using (WebResponse response = await req.GetResponseAsync())
                        using (Stream responseStream = response.GetResponseStream())
                        using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8))
                        {
                            StringBuilder builder = new StringBuilder();
                            char[] buffer = new char[8192];
                            int read;
                            while ((read = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                builder.Append(buffer, 0, read);
                                // The limit is 12 × 1024 × 1024 = 12582912 characters, not bytes.
                                // It is checked after each 8192-char chunk, so an oversized body
                                // throws rather than being returned.
                                if (builder.Length > 12582912)
                                {
                                    throw new Exception("Steam 响应超过大小限制。");
                                }
                            }
                            return builder.ToString();
                        }
                    }
                    catch (WebException)
                    {
                        if (cancel.IsCancellationRequested)
                        {
                            throw new OperationCanceledException();
                        }
                        if (timeout.IsCancellationRequested)
                        {
                            throw new Exception("连接 Steam 超时，请检查网络后重试。");
                        }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Each anchor pointing at a filedetails page with a numeric id yields its id and inner
        /// HTML. The lazy match stops at the first closing tag.
        /// </summary>
        public static List<WorkshopItem> ParseSearch(string html)
        {
            List<WorkshopItem> list = new List<WorkshopItem>();
            HashSet<string> seen = new HashSet<string>();
            Regex link = new Regex("<a\\b[^>]*href\\s*=\\s*[\"']https://steamcommunity\\.com/sharedfiles/filedetails/\\?id=(\\d+)[^\"']*[\"'][^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Regex alt = new Regex("\\balt=[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase);
            foreach (Match match in link.Matches(html))
            {
                string id = match.Groups[1].Value;
                string inner = match.Groups[2].Value;
                Match image = alt.Match(inner);
                // The alt text of an image inside the link is preferred. Otherwise the inner
                // markup is stripped, so an icon-only link with no alt text produces an empty
                // title.
                string text = image.Success ? image.Groups[1].Value : Regex.Replace(inner, "<[^>]+>", "");
                text = WebUtility.HtmlDecode(text).Trim();
                // The id is only marked as seen when the title is non-empty. A blank thumbnail
                // link therefore does not block a later titled link to the same item, and the
                // first titled link wins.
                if (text.Length > 0 && seen.Add(id))
                {
                    list.Add(new WorkshopItem
                    {
                        Id = id,
                        Title = text
                    });
                }
            }
            return list;
        }

        public static async Task<List<WorkshopItem>> Search(string query, int page, CancellationToken cancel)
        {
            string trimmed = query.Trim();
            // A bare number or a community URL skips scraping and returns a one-item list from the
            // API. Id still throws if a community URL lacks an id parameter.
            if (Regex.IsMatch(trimmed, "^\\d+$") || trimmed.StartsWith("https://steamcommunity.com/", StringComparison.OrdinalIgnoreCase))
            {
                List<WorkshopItem> single = new List<WorkshopItem>();
                single.Add(await SteamWorkshop.Detail(SteamWorkshop.Id(trimmed), cancel));
                return single;
            }
            // The untrimmed query is what gets escaped into the URL; trimming only decides the
            // path above.
            string html = await SteamWorkshop.Request("https://steamcommunity.com/workshop/browse/?appid=1623730&searchtext=" + Uri.EscapeDataString(query) + "&browsesort=textsearch&section=readytouseitems&p=" + page + "&l=schinese", null, cancel);
            List<WorkshopItem> items = SteamWorkshop.ParseSearch(html);
            // An empty result is accepted only if the page shows a no-results phrase or the
            // results counter. Anything else is taken to be a login or verification page, or a
            // changed layout.
            if (items.Count == 0 && !Regex.IsMatch(html, "No items matching|没有符合|没有找到|No matching|workshopNumbers", RegexOptions.IgnoreCase))
            {
                throw new Exception("Steam 返回登录/验证页面或页面格式已变化，请点击“浏览器搜索”，或粘贴创意工坊 ID 获取详情。");
            }
            return items;
        }

        /// <summary>
        /// Walks response.publishedfiledetails for the entry whose publishedfileid equals id. A
        /// missing key throws KeyNotFoundException, and a missing matching entry throws the final
        /// exception.
        /// </summary>
        public static WorkshopItem ParseDetail(string data, string id)
        {
            Dictionary<string, object> root = ModFiles.Json().Deserialize<Dictionary<string, object>>(data);
            Dictionary<string, object> response = (Dictionary<string, object>)root["response"];
            System.Collections.IEnumerable details = (System.Collections.IEnumerable)response["publishedfiledetails"];
            foreach (Dictionary<string, object> detail in details)
            {
                if (Convert.ToString(detail["publishedfileid"]) == id)
                {
                    // Only a result of 1 is accepted; any other value is treated as missing,
                    // hidden or inaccessible.
                    if (Convert.ToInt32(detail["result"]) != 1)
                    {
                        throw new Exception("模组不存在、已隐藏或无权访问。");
                    }
                    // Items from any other app are rejected, so the fixed app id here must stay
                    // the same as the one in Search's browse URL.
                    if (Convert.ToInt32(detail["consumer_app_id"]) != 1623730)
                    {
                        throw new Exception("这个创意工坊条目不属于幻兽帕鲁。");
                    }
                    // The banned field may be absent, and an absent field counts as not banned.
                    if (detail.ContainsKey("banned") && Convert.ToInt32(detail["banned"]) != 0)
                    {
                        throw new Exception("此创意工坊条目已被禁用。");
                    }
                    return new WorkshopItem
                    {
                        Id = id,
                        Title = Convert.ToString(detail["title"]),
                        Description = Convert.ToString(detail["description"])
                    };
                }
            }
            throw new Exception("Steam 没有返回此模组详情。");
        }

        public static async Task<WorkshopItem> Detail(string id, CancellationToken cancel)
        {
            string fileId = SteamWorkshop.Id(id);
            // %5B0%5D is the encoded form of [0], which fills the API's first array slot. Id also
            // runs again in case the caller passed a raw link.
            string result = await SteamWorkshop.Request("https://api.steampowered.com/ISteamRemoteStorage/GetPublishedFileDetails/v1/", "itemcount=1&publishedfileids%5B0%5D=" + fileId, cancel);
            return SteamWorkshop.ParseDetail(result, fileId);
        }

        public static string Id(string input)
        {
            input = input.Trim();
            if (Regex.IsMatch(input, "^\\d{1,20}$"))
            {
                return input;
            }
            Uri uri;
            if (Uri.TryCreate(input, UriKind.Absolute, out uri) && uri.Host.Equals("steamcommunity.com", StringComparison.OrdinalIgnoreCase))
            {
                // The id must be a whole query parameter. The leading ? or & rules out names such
                // as fileid=, and the trailing & or end of string rules out ids longer than 20
                // digits.
                Match match = Regex.Match(uri.Query, "(?:\\?|&)id=(\\d{1,20})(?:&|$)");
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
            throw new Exception("请输入数字创意工坊 ID 或 Steam 创意工坊链接。");
        }
    }
}
