using System;

namespace WelmeTor.Services;

/// <summary>
/// Identifies a course for memo, staging and play without coupling to a
/// host's folder name. <c>Source</c> is the host short code ("gspro",
/// later "e6", "jallelia", "zaltaria") and <c>Slug</c> the host's native
/// catalog key — for GSPro today that is the lowercased folder name.
///
/// <para>String form is <c>source/slug</c>.</para>
/// </summary>
public readonly record struct CourseRef(string Source, string Slug)
{
    public static CourseRef Gspro(string courseFolder) => new("gspro", courseFolder);

    public override string ToString() => $"{Source}/{Slug}";
}
