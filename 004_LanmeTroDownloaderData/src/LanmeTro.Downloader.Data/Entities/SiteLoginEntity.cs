/*
 * Pairs a site pattern with a username and an EncryptedPassword value, all three required.
 */
namespace LanmeTro.Downloader.Data;

using System;

public sealed class SiteLoginEntity
{
    public Guid Id { get; set; }
    public required string SitePattern { get; set; }
    public required string Username { get; set; }
    public required string EncryptedPassword { get; set; }
}
