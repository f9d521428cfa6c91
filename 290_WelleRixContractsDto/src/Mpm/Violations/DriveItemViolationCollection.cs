/*
 * Gathers the violations found on one drive item; the constructor stores the item, and Violations
 * starts as an empty list that is ready to add to.
 */
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    public class DriveItemViolationCollection
    {
        public DriveItemViolationCollection(DriveItem driveItem)
        {
            DriveItem = driveItem;
        }

        public List<DriveItemViolation> Violations { get; set; } = new List<DriveItemViolation>();
        public DriveItem DriveItem { get; set; }
    }
}
