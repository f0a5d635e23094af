using System;
using System.Collections.Generic;
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    /// <summary>
    /// Email 下载完成后更新邮件(Uidinfo表)
    /// </summary>
    public interface IUidProvider
    {
        /// <summary>
        /// 获取要下载的邮件 Uid 集合
        /// </summary>
        /// <param name="fullUidList">全部的邮件列表</param>
        /// <param name="downloadedHeaders">已下载的邮件</param>
        /// <returns>邮件UidList</returns>
        IList<string> GetDownloadUids(string emailAddress, string folder, DateTime startDownloadDate, IList<string> fullUidList, out List<MailHeader> downloadedHeaders);

        /// <summary>
        /// 获取要下载的邮件头集合
        /// </summary>
        /// <param name="headerList">mail headers</param>
        /// <returns>邮件头列表</returns>
        IList<MailHeader> GetDownloadHeaders(string emailAddress, string folder, DateTime startDownloadDate, ICollection<MailHeader> headerList);

        /// <summary>
        /// 获取要删除的邮件 Uid 集合
        /// </summary>
        /// <returns>邮件UidList</returns>
        IList<string> GetDeleteUids(string emailAddress, string folder, int deleteAfter);

        /// <summary>
        /// 删除多个邮件记录
        /// </summary>
        void DeleteUids(string emailAddress, string folder, IList<string> uidList);

        /// <summary>
        /// 用邮件 headerList 更新 UIDInfo 记录
        /// </summary>
        /// <param name="downloadStatus">下载状态</param>
        void UpdateUids(string emailAddress, string folder, IList<MailHeader> headerList, DownloadStatus downloadStatus);

        /// <summary>
        /// 清空邮件头缓存
        /// </summary>
        void ClearHeaderCache(string emailAddress, string folder);
    }
}
