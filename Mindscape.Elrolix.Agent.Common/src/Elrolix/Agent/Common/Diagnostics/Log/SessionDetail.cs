/*
 * Plain data holder for one session: its number, id, creation time, directory and package file.
 */
using System;
using System.IO;

namespace Elrolix.Agent.Common.Diagnostics.Log;

public class SessionDetail
{
    public int SessionNumber { get; set; }
    public string SessionId { get; set; }
    public DateTime CreatedOn { get; set; }
    public DirectoryInfo SessionDirectory { get; set; }
    public FileInfo SessionPackage { get; set; }
}
