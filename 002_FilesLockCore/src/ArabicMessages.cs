/*
 * Turns the English messages the core raises into the Arabic text shown to the user. Exact first
 * looks the whole message up in an ordinal dictionary, then tries StillOpen for the one message
 * that carries a count, then WithValues for messages that embed a size, a name or a bracketed
 * code. Null from all three means the message has no Arabic. Several English messages share one
 * constant, so the same fact always reads the same way in Arabic. The variable parts are cut out
 * by matching fixed English leads and tails exactly, so a message worded even slightly differently
 * gets null.
 */
namespace FilesLock.Core;

/// <summary>
/// The Arabic text shown for the messages the core raises: one translation per
/// message, so every place that shows one says it the same way.
/// </summary>
public static class ArabicMessages
{
    /// <summary>A bundle whose contents no longer match the index sealed behind it, or whose header is not one this build writes.</summary>
    public const string Corrupt =
        "هذا الملفّ تالف، أو عُدِّل بعد إقفاله، فلا يمكن فتحه.";

    /// <summary>A file that names the right format with the wrong bytes behind it.</summary>
    private const string NotOurs = "هذا ليس ملفّاً مقفلاً من Files Lock.";

    /// <summary>A file sealed by a newer build than this one.</summary>
    public const string Newer =
        "أُقفل هذا الملفّ بإصدارٍ أحدث من Files Lock. حدِّث البرنامج لتفتحه.";

    /// <summary>A container whose opener program is not next to this one.</summary>
    private const string OpenerMissing =
        "برنامج الفتح المرافق غير موجود بجانب Files Lock. أعِد تثبيت البرنامج.";

    /// <summary>The published opener file came back larger than this one will ever be.</summary>
    private const string TooBig =
        "الملفّ المنزَّل أكبر من الحجم المسموح، فأُوقف التنزيل ولم يُثبَّت شيء.";

    /// <summary>Every message the core has been seen to raise, and its text in Arabic.</summary>
    private static readonly Dictionary<string, string> Arabic = new(StringComparer.Ordinal)
    {
        ["The password or backup code is not correct for this file."]
            = "كلمة السرّ أو الكود الاحتياطيّ غير صحيح لهذا الملفّ.",
        ["This one needs its password, or one of its backup codes, to be locked again."]
            = "يحتاج هذا إلى كلمة سرّه، أو أحد أكواده الاحتياطيّة، ليُقفَل من جديد.",
        ["Locked again - but the readable copy is still open in another program, so it could not be removed. Close it there, then lock it again."]
            = "أُعيد إقفاله — لكنّ النسخة المقروءة ما تزال مفتوحةً في برنامجٍ آخر، فلم تُحذف. أغلِقها هناك ثمّ أقفِله من جديد.",
        ["Locked again - but one of its files is still open in another program, so it could not be removed. Close it there, then lock it again."]
            = "أُعيد إقفاله — لكنّ أحد ملفّاته ما يزال مفتوحاً في برنامجٍ آخر، فلم يُحذف. أغلِقه هناك ثمّ أقفِله من جديد.",

        ["This vault is being locked or opened by another window. Try again when it has finished."]
            = "تُقفَل هذه الخزنة أو تُفتح الآن في نافذةٍ أخرى. حاول من جديد حين تنتهي.",
        ["The vault's state could not be read, so it was not changed."]
            = "تعذّرت قراءة حالة الخزنة، فلم يُغيَّر فيها شيء.",
        ["The open copy on this computer is no longer there."]
            = "النسخة المفتوحة على هذا الجهاز لم تعد موجودة.",
        ["The drive's permissions could not be prepared."]
            = "تعذّر تجهيز صلاحيّات القرص.",
        ["The drive's permissions could not be changed. It may be read-only, or in use."]
            = "تعذّر تغيير صلاحيّات القرص. ربّما هو للقراءة فقط، أو مستعمل.",

        ["This drive was opened and locked somewhere else after this copy was taken, so this copy was not written over it."]
            = "فُتح هذا القرص وأُقفل في مكانٍ آخر بعد أن أُخذت هذه النسخة، فلم تُكتب فوق ما حُفظ هناك.",
        ["That folder is not a Files Lock vault."]
            = "هذا المجلّد ليس خزنةً من Files Lock.",
        ["That folder is already a Files Lock vault."]
            = "هذا المجلّد خزنةٌ من Files Lock أصلاً.",
        ["This vault is still open in Explorer from before. Lock it first, then open it again."]
            = "هذه الخزنة ما زالت مفتوحةً في الإكسبلورر من قبل. أقفِلها أوّلاً، ثمّ افتحها من جديد.",
        ["The drive this vault is on is not connected, so the changed files were kept on this computer. Plug it in, then lock it again."]
            = "القرص الذي عليه هذه الخزنة غير موصول، فبقيت الملفّات التي تغيّرت على هذا الجهاز. صِله، ثمّ أقفِلها من جديد.",

        ["That vault is still being locked. Finish locking it first."]
            = "ما زال إقفال هذه الخزنة جارياً. أكمِل إقفالها أوّلاً.",
        ["A file in a vault needs a name."]
            = "يحتاج كلّ ملفٍّ في الخزنة إلى اسم.",
        ["A file of the vault did not read back as it was written - the drive may be failing."]
            = "ملفٌّ من الخزنة لم يُقرأ كما كُتب — ربّما القرص يتعطّل. لم يُمسح أيّ أصل.",

        ["That folder is already open."]
            = "هذا المجلّد مفتوحٌ أصلاً.",
        ["That folder is already locked."]
            = "هذا المجلّد مقفلٌ أصلاً.",
        ["That folder has no files in it."]
            = "هذا المجلّد فارغ، فلا شيء فيه لإقفاله.",
        ["The vault's folder is empty, so there is nothing to lock back into it."]
            = "مجلّد الخزنة فارغ، فلا شيء لإعادته إلى القفل. ضع فيه ملفّاً واحداً على الأقلّ ثمّ أقفِله.",
        ["There is nothing in that folder to lock."]
            = "هذا المجلّد فارغ، فلا شيء فيه لإقفاله.",
        ["A vault is closed, not thrown away."]
            = "الخزنة تُقفَل، ولا تُحذف.",

        ["That container is not a vault, so it cannot be closed without its password."]
            = "هذا الملفّ ليس خزنة مجلّد، فلا يُقفَل من جديد إلّا بكلمة سرّه.",
        ["This drive's setting to open its files on the drive itself was not confirmed with its password, so they were not put out on it. Open it on this computer instead, or confirm the setting with the password."]
            = "إعداد هذا القرص بأن تُفتح ملفّاته على القرص نفسه لم يُؤكَّد بكلمة سرّه، فلم تُخرَج عليه. افتحه على هذا الجهاز بدلاً من ذلك، أو أكّد الإعداد بكلمة السرّ.",
        ["This is a second open copy of a vault. Its changes are not in the vault, so it can only be thrown away."]
            = "هذه نسخةٌ ثانية مفتوحة من خزنة مجلّد. تعديلاتها ليست في الخزنة، فلا تُقفَل وإنّما تُحذف.",

        ["This container holds a folder. Open it as a workspace, not as a single file."]
            = "هذا الملفّ المقفل يحوي مجلّداً، فيُفتح مجلّداً لا ملفّاً واحداً.",
        ["The drive this was opened from is not connected. Plug it in, then lock it again."]
            = "القرص الذي فُتح منه هذا غير موصول. صِله، ثمّ أقفِله من جديد.",

        ["This self-opening file ended before its container began."]
            = "انتهى هذا الملفّ الذي يفتح نفسه قبل أن يبدأ محتواه المقفل.",
        ["A working session cannot be saved back into a self-opening file."]
            = "لا تُحفظ نسخة العمل داخل ملفٍّ يفتح نفسه.",
        ["No files were given to lock."]
            = "لم يُختر أيّ ملفٍّ لإقفاله.",
        // The same fact, named in two places: both get one translation.
        ["The portable opener was not found."]
            = OpenerMissing,
        ["The opener program was not found next to this application."]
            = OpenerMissing,
        ["This file is not a locked container."]
            = NotOurs,
        ["This file is too small to be a locked container."]
            = NotOurs,
        ["This vault was sealed by a newer version of Files Lock."]
            = Newer,
        ["Container was not found."]
            = "الملفّ المقفل لم يعد في مكانه.",
        ["File to lock was not found."]
            = "الملفّ المراد إقفاله لم يعد في مكانه.",
        ["No such file."]
            = "الملفّ غير موجود.",
        ["VeraCrypt is not installed."]
            = "VeraCrypt غير مثبّت على هذا الجهاز.",
        ["VeraCrypt is not installed, so an encrypted drive cannot be created."]
            = "VeraCrypt غير مثبّت، فلا يمكن إنشاء قرصٍ مشفّر.",
        ["VeraCrypt could not be started."]
            = "تعذّر تشغيل VeraCrypt.",
        ["VeraCrypt finished without producing a volume."]
            = "انتهت VeraCrypt دون أن تُنشئ القرص المشفّر.",

        // Downloading and running an installer.
        ["What arrived is not the file VeraCrypt published. It has been discarded and nothing was installed."]
            = "ما وصل ليس الملفّ الذي نشرته VeraCrypt، فحُذف ولم يُثبَّت شيء.",
        ["This installer did not pass verification, so it will not be run."]
            = "لم يجتز المثبّت التحقّق، فلن يُشغَّل.",
        ["The installation was cancelled."]
            = "أُلغي التثبيت.",
        ["The installer could not be started."]
            = "تعذّر تشغيل المثبّت.",
        ["The installer is no longer there."]
            = "ملفّ التثبيت لم يعد موجوداً.",
        ["Administrator permission was declined, so nothing was installed."]
            = "رُفض إذن المسؤول، فلم يُثبَّت شيء.",
        ["The download grew past the size this program will accept."]
            = TooBig,
        ["The published file is larger than this program is willing to fetch."]
            = TooBig,
    };

    /// <summary>
    /// What to show for <paramref name="message"/>: its Arabic, or <c>null</c> when it has none.
    /// </summary>
    public static string? Exact(string message)
        => Arabic.GetValueOrDefault(message)
            ?? StillOpen(message)
            ?? WithValues(message);

    // ----- The messages that carry a number, a path, or a second line. --------------------

    /// <summary>The messages that name something of the user's own, and say something after it.</summary>
    private static string? WithValues(string message)
    {
        // Two hands back the two sizes exactly as the English spelt them, and they go into the
        // Arabic untranslated. For example, "...opening needs about 3 GB, and 1 GB is free."
        // yields Size "3 GB" and Free "1 GB".
        var refusal = Two(message, "Not enough free space on this computer: opening needs about ", ", and ", " is free.");
        // Only a message that matched both the lead and the tail gets here, so both values exist,
        // though either may be an empty string.
        if (refusal is not null) return $"لا توجد مساحةٌ كافية على هذا الجهاز: يحتاج الفتح نحو {refusal.Value.Size}، والفارغ {refusal.Value.Free}.";

        // The refusal variable is reused for the second space message. Its lead differs from the
        // first, so at most one of the two can match a given message.
        refusal = Two(message, "Not enough free space: the locked copy needs about ", " on this drive while the originals are still there, and ", " is free.");
        // This Arabic keeps the English's point that the originals still take space on the drive
        // while the locked copy is written.
        if (refusal is not null) return $"لا توجد مساحةٌ كافية: تحتاج النسخة المقفلة نحو {refusal.Value.Size} على هذا القرص ما دامت الأصول عليه، والفارغ {refusal.Value.Free}.";

        // The locked copy's size is the only variable part, for example "5.2 GB". The long tail,
        // including the convert command, has to match the English character for character.
        var fat32 = Between(message,
            "This drive is FAT32, which cannot hold a single file over 4 GB, and the locked copy would be about ",
            ". Convert the drive to NTFS (convert X: /fs:ntfs, nothing is erased) or lock a smaller folder.");
        // The convert command is repeated literally inside the Arabic, so the user can still type
        // it as shown.
        if (fat32 is not null)
            return $"نظام هذا القرص FAT32، ولا يتّسع لملفٍّ واحدٍ فوق 4 GB، والنسخة المقفلة ستكون نحو {fat32}. حوّل القرص إلى NTFS (convert X: /fs:ntfs — لا يُمحى شيء)، أو أقفِل مجلّداً أصغر.";

        // The lead is a single apostrophe, and only the start and end of the message are checked.
        // A file name that itself contains an apostrophe is therefore still taken whole.
        var opening = Between(message, "'", "' is open in another program. Close it there, then lock the folder again.");
        // The extracted name is wrapped in Arabic quotation marks instead of the English
        // apostrophes.
        if (opening is not null) return $"«{opening}» مفتوحٌ في برنامجٍ آخر. أغلِقه هناك، ثمّ أقفِل المجلّد من جديد.";

        // This shares the apostrophe lead with the check above, but its tail is different. A
        // message therefore matches at most one of the two, and their order does not matter.
        var changed = Between(message, "'", "' was opened for work earlier and never locked back: its readable copy is still beside it. Lock it back from Files Lock (Open right now), or delete that copy if you do not need it - then lock this again.");
        // The Arabic keeps the quoted button label («مفتوح الآن»), so it matches what the user
        // sees in the program.
        if (changed is not null)
            return $"«{changed}» فُتح للعمل عليه من قبل ولم يُعَد مقفلاً: نسخته المقروءة ما زالت بجانبه. أعِده مقفلاً من Files Lock («مفتوح الآن»)، أو احذف تلك النسخة إن لم تكن تحتاجها — ثمّ أقفِل هذا من جديد.";

        // Windows would not show the vault in Explorer; the code in brackets is kept.
        if (message.StartsWith("Windows could not ", StringComparison.Ordinal)
            && message.Contains("Explorer", StringComparison.Ordinal))
        {
            // LastIndexOf picks the last opening bracket, so only the final bracketed part is
            // carried over. For example, "...in Explorer (code 5)." yields "(code 5)." with the
            // trailing period included.
            var open = message.LastIndexOf('(');
            // A message with no bracket still gets the Arabic sentence, just without a code.
            var hresult = open < 0 ? string.Empty : message[open..];
            // The Arabic adds that the vault opens in the Files Lock window instead, which the
            // English message does not say.
            return $"تعذّر على Windows فتح الخزنة في الإكسبلورر {hresult}"
                + " — فتُفتح في نافذة Files Lock بدلاً منه.";
        }

        // Null here, after the dictionary and StillOpen have also missed, is what makes Exact
        // return null.
        return null;
    }

    /// <summary>
    /// The text strictly between a known lead and a known tail, when there is
    /// one: what separates the message that matched from the one that did not.
    /// </summary>
    private static string? Between(string message, string lead, string tail)
        => message.StartsWith(lead, StringComparison.Ordinal)
           && message.EndsWith(tail, StringComparison.Ordinal)
           && message.Length > lead.Length + tail.Length
            ? message[lead.Length..^tail.Length]
            : null;

    /// <summary>
    /// Two values between a lead and a tail, split at the first occurrence of a
    /// known middle.
    /// </summary>
    private static (string Size, string Free)? Two(string message, string lead, string middle, string tail)
    {
        // Between refuses a message whose lead and tail leave nothing between them. That is why
        // Two never has to handle a message that is only its lead and tail.
        var between = Between(message, lead, tail);
        // This returns null when the lead or tail does not match, so the caller moves on to the
        // next pattern.
        if (between is null) return null;

        // The split is at the first occurrence of the middle. If the middle text also appears
        // later, it stays inside Free.
        var split = between.IndexOf(middle, StringComparison.Ordinal);
        // Either half may be empty. For example, a between of ", and 1 GB" gives an empty Size and
        // "1 GB" as Free.
        return split < 0 ? null : (between[..split], between[(split + middle.Length)..]);
    }

    /// <summary>The message that counts the files still held open by another program.</summary>
    private static string? StillOpen(string message)
    {
        // The lead and tail are tested before anything is sliced, so an unrelated message returns
        // null straight away. This check runs before WithValues.
        if (!message.StartsWith("Locked again - but ", StringComparison.Ordinal)
            || !message.EndsWith(" of its files are still open in another program, so they could not be removed. Close them there, then lock it again.", StringComparison.Ordinal))
            return null;

        // These repeat the literals tested just above, and the slice below depends on them being
        // identical.
        const string Lead = "Locked again - but ";
        const string Tail = " of its files are still open in another program, so they could not be removed. Close them there, then lock it again.";
        // The count is whatever text sits between the lead and the tail. For example, "Locked
        // again - but 3 of its files are..." yields "3".
        var held = message[Lead.Length..^Tail.Length];
        // Only text that parses as an integer is accepted, and the original digits are placed into
        // the Arabic unchanged. Anything else gets null, and WithValues has no pattern for this
        // wording either.
        return int.TryParse(held, out _)
            ? $"أُعيد إقفاله — لكنّ {held} من ملفّاته ما تزال مفتوحةً في برنامجٍ آخر، فلم تُحذف. أغلِقها هناك ثمّ أقفِله من جديد."
            : null;
    }
}
