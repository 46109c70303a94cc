/*
 * Numbers the upload channels from 1, so the default value zero matches no member; Description
 * attributes carry each channel's display name.
 */
using System.ComponentModel;

namespace Elnolix.PostboxServer.Enums
{
  public enum UploadMethodTypes
  {
    [Description("Postbox Cloud")]
    PostboxCloud = 1,
    [Description("Postbox For Windows")]
    PostboxForWindows = 2,
    [Description("Postbox Print")]
    PostboxPrint = 3,
    [Description("Postbox Connect")]
    PostboxConnect = 4,
    [Description("Postbox Server")]
    PostboxServer = 5
  }
}
