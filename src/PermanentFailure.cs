/*
 * Exception told apart only by its type, carrying just a message.
 */
using System;

namespace PalworldHost {
    public class PermanentFailure : Exception {
        public PermanentFailure(string message) : base(message) {}
    }
}
