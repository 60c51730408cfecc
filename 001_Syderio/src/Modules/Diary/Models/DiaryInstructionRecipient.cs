using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// A person an instruction is sent to (the contractor or the RE).
/// </summary>
[Table("diary_instruction_recipients")]
public sealed class DiaryInstructionRecipient : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }
}
