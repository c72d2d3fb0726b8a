/*
 * Maps rows of the WorkDiary table: the database generates WorkDiaryId on insert, while CardId,
 * Email (at most 256 characters) and Data must be set before saving. The service finds entries by
 * the CardId and Email pair.
 */
using Com.Ixrevio.Iluton.Data.Infrastructure;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace Com.Ixrevio.Iluton.Data.Models
{
    [Table("WorkDiary")]
    public class WorkDiaryModel
    {

        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int WorkDiaryId { get; set; }

        [Required]
        public long CardId { get; set; }

        [Required]
        [MaxLength(256)]
        public string Email { get; set; }

        [Required]
        public byte[] Data { get; set; }

        public DateTime CreatedDate { get; set; }

        public DateTime UpdatedDate { get; set; }

    }
}
