/*
 * Holds a user's profile and tools with field-by-field equality. Clone gives an independent copy
 * that compares equal to the original until either is edited.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraroNia.Portable.POD
{
    /// <summary>
    /// A user's profile as the server keeps it, with the user's tools.
    /// </summary>
    public sealed class User
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public string Password { get; set; }
        public string OldPassword { get; set; }
        public string State { get; set; }
        public string WhoAmI { get; set; }
        public List<string> InterestCategories { get; set; }
        public bool? Privacy { get; set; }
        public bool? HasPassword { get; set; }
        public bool? Newsletter { get; set; }
        public string Lang { get; set; }
        public string RegisteredFrom { get; set; }
        public List<BranolioTool> BranolioTools { get; set; }
        public List<NonBranolioTool> NonBranolioTools { get; set; }

        public User Clone()
        {
            // MemberwiseClone copies the strings and flags. The lists are rebuilt below, so
            // editing the copy's lists or tools leaves the original's alone.
            var clone = (User)MemberwiseClone();
            clone.InterestCategories = InterestCategories?.ToList();
            clone.BranolioTools = BranolioTools?.Select(t => new BranolioTool { Model = t.Model, Serial = t.Serial }).ToList();
            clone.NonBranolioTools = NonBranolioTools?.Select(t => new NonBranolioTool { Model = t.Model, Type = t.Type }).ToList();
            return clone;
        }

        /// <summary>
        /// All scalar fields must match. The lists are compared item by item in order, with null
        /// treated as an empty list.
        /// </summary>
        public override bool Equals(object obj)
            => obj is User u && FirstName == u.FirstName && LastName == u.LastName && Email == u.Email
               && Company == u.Company && Password == u.Password && OldPassword == u.OldPassword && State == u.State
               && WhoAmI == u.WhoAmI && Privacy == u.Privacy && HasPassword == u.HasPassword && Newsletter == u.Newsletter
               && Lang == u.Lang && RegisteredFrom == u.RegisteredFrom && SameList(InterestCategories, u.InterestCategories)
               && SameList(BranolioTools, u.BranolioTools) && SameList(NonBranolioTools, u.NonBranolioTools);

        /// <summary>
        /// Only Email feeds the hash, which is enough because users that are equal have the same
        /// Email.
        /// </summary>
        public override int GetHashCode() => (Email ?? string.Empty).GetHashCode();

        /// <summary>
        /// Two nulls are equal, and a null and a user are not. A non-null left side defers to
        /// Equals.
        /// </summary>
        public static bool operator ==(User a, User b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));

        public static bool operator !=(User a, User b) => !(a == b);

        /// <summary>
        /// For example, null and an empty list count as the same, while ["a","b"] and ["b","a"] do
        /// not.
        /// </summary>
        private static bool SameList<T>(List<T> a, List<T> b)
            => (a ?? new List<T>()).SequenceEqual(b ?? new List<T>());
    }

    public sealed class BranolioTool
    {
        public string Model { get; set; }
        public string Serial { get; set; }

        /// <summary>
        /// Tools compare by both fields, which is what SequenceEqual in User relies on. The hash
        /// takes just one of them, so equal tools still hash alike.
        /// </summary>
        public override bool Equals(object obj) => obj is BranolioTool t && Model == t.Model && Serial == t.Serial;

        public override int GetHashCode() => (Serial ?? string.Empty).GetHashCode();
    }

    public sealed class NonBranolioTool
    {
        public string Model { get; set; }
        public string Type { get; set; }

        public override bool Equals(object obj) => obj is NonBranolioTool t && Model == t.Model && Type == t.Type;

        public override int GetHashCode() => (Model ?? string.Empty).GetHashCode();
    }

    /// <summary>
    /// What the user does; each name is also the key of its text in Loc.
    /// </summary>
    public enum WhoAmI
    {
        Locksmith,
        Key_cutting_shop,
        Car_dealer,
        Distributor,
        Other,
    }
}
