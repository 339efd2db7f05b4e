/*
 * Uploads a file, giving its target, class id and file name.
 */
using System.Text.Json;

namespace TurnkeyInterfaces;

public class ClientCommand_UploadFile : ClientCommand
{
    public string Target;

    public string VMClassId;
    public string FileName;
}
