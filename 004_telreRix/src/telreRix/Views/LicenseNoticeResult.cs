using System.Windows;
using System.Windows.Controls;
using lordaLin.Resources;

namespace telreRix.Views
{
    /// <summary>モーダルダイアログが返す結果。</summary>
    public enum LicenseNoticeResult
    {
        /// <summary>「閉じる」が押されて閉じられた。</summary>
        Close = 0,

        /// <summary>見積り依頼ボタンが押された。</summary>
        RequestQuote = 1,

        /// <summary>当日非表示ボタンが押された。</summary>
        HideToday = 2,
    }
}
