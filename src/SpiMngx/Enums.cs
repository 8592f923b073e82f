/*
 * Defines numeric codes for plugin versions, plugin load options and filter types; LoadFlag and
 * FilterFlag are bit flags combined with bitwise OR, where LoadFlag.Default (0x33001) equals
 * SystemDir, SusieDir, Load00AM, Load00IN and IfNeeded together, and FilterFlag.Default (0x13)
 * equals Each, Archive and Image together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpiMngx {
    /// <summary>専用プラグインのバージョン</summary>
    public enum SpiVer : int {
        /// <summary>
        /// Nonzero values mark a known version, while Invalid is zero, so an unset SpiVer reads as
        /// unknown.
        /// </summary>
        ArchiveApi = 0x4D413030,
        ImageApi = 0x4E493030,
        /// <summary>不明</summary>
        Invalid = 0,
    };

    /// <summary>プラグインをロードするフラグ</summary>
    [Flags]
    public enum LoadFlag : int {
        /// <summary>デフォルトでロードします</summary>
        Default = 0x33001,
        /// <summary>MicroSoftWinodws system32ディレクトリからプラグインをロードします</summary>
        SystemDir = 0x20000,
        /// <summary>Susieが実行されているディレクトリからプラグインをロードします</summary>
        SusieDir = 0x10000,
        /// <summary>ver0.0-0.9までの古式線規格で実装されたプラグインをロードします。</summary>
        Load00AM = 0x02000,
        /// <summary>ver1.0以降で実装されたプラグインをロードします。</summary>
        Load00IN = 0x01000,
        /// <summary>プラグインがロードされていない場合にロードします。同じメソッドで再度ロードした場合は無視されます。</summary>
        IfNeeded = 0x00001,
    };

    /// <summary>フィルターのタイプを表すフラグ</summary>
    [Flags]
    public enum FilterFlag {
        /// <summary>画像に対して実行します</summary>
        Image = 0x01,
        /// <summary>デフォルトです。</summary>
        Default = 0x13,
        /// <summary>
        /// 一つずつ返すイテレーターを取得します。
        /// IEnumerable.ToArray()メソッドを使用すると処理が終わるまでブロックされれます。
        /// </summary>
        Each = 0x10,
        /// <summary>アーカイブファイル</summary>
        Archive = 0x02,
    }
}
