/*
 * Declares two property-only row types: one holds a sequence number, a barcode, a name, a price, a
 * stock amount and a local product id, and the other pairs an id with a caption.
 */
namespace BrilaTro.Forms
{
    public sealed class FsAssignedRow
    {
        public int Seq { get; set; }
        public string Barcode { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public decimal Stock { get; set; }
        public long LocalProductId { get; set; }
    }

    public sealed class FsGroupPickRow
    {
        public long Id { get; set; }
        public string Caption { get; set; }
    }
}
