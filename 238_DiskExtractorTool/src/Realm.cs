/*
 * Keeps a realm's entities as a singly linked list built by prepending. Each new entity takes the
 * realm's current first entity as its successor and then becomes the first, so enumeration runs
 * from newest to oldest.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using System;
using System.Collections;
using System.Collections.Generic;

namespace DiskExtractorTool
{
    class Realm : IEnumerable<Realm.Entity>
    {
        public readonly Guid Id;
        public readonly bool Primary;
        public readonly long KeyCheckValue;



        public Entity FirstEntity { get; private set; }



        /// <summary>
        /// The local flag is stored as Primary.
        /// </summary>
        public Realm(Guid id, bool local, long keyCheckValue)
        {
            Id = id;
            Primary = local;
            KeyCheckValue = keyCheckValue;
        }



        /// <summary>
        /// There is no duplicate check. Adding A and then B makes B first, so enumeration yields B,
        /// then A.
        /// </summary>
        public Entity AddEntity(string name, EntityIdentifier id)
        {
            var entity = new Entity(this, id, name);

            return FirstEntity = entity;
        }



        public class Entity
        {
            public readonly EntityIdentifier Id;
            public readonly string Name;
            public readonly Entity nextEntity;
            public readonly Realm Realm;



            public Entity(Realm realm, EntityIdentifier id, string name)
            {
                Id = id ?? throw new ArgumentNullException(nameof(id));
                Realm = realm ?? throw new ArgumentNullException(nameof(realm));
                // This reads the realm's head before AddEntity replaces it, which links the new
                // entity to the older ones.
                nextEntity = realm.FirstEntity;
                Name = name ?? throw new ArgumentNullException(nameof(name));
            }
        }



        public IEnumerator<Entity> GetEnumerator()
        {
            Entity current = FirstEntity;

            while (current != null)
            {
                yield return current;
                current = current.nextEntity;
            }
        }



        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
