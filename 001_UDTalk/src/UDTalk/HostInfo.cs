/*
 * Plain data holder for one room: its name, a status string and the raw string-to-string pairs it
 * came from, all freely settable with no validation.
 */
using System.Collections.Generic;

namespace UDTalk
{
    /// <summary>
    /// 部屋情報。
    /// </summary>
    public class HostInfo
    {
        /// <summary>
        /// 部屋名を取得する。
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// 部屋の状態を取得する。
        /// </summary>
        public string Status
        {
            get;
            set;
        }

        /// <summary>
        /// 生の部屋情報を取得する。
        /// </summary>
        public Dictionary<string, string> rawHostInfo
        {
            get;
            set;
        }
    }
}
