/*
 * Checks the player's command predicates, which place playback commands into play, forward,
 * backward, key, move and search groups. Also checks the spot comparer that orders record time
 * infos by their time.
 */
using System;
using System.Collections.Generic;
using GDK;
using Xunit;
using CMD = GDK.G2PLAYER.COMMAND_AND_SPEED;

namespace MP4Manager.Tests.Gdk
{
    public class PlayerTests
    {
        [Fact]
        public void Player_predicates_sort_commands_into_their_groups()
        {
            Assert.True(G2PLAYER.is_command_play(CMD.BACK_FASTEST));
            Assert.False(G2PLAYER.is_command_play(CMD.NONE));
            Assert.False(G2PLAYER.is_command_play(CMD.MOVE_TO_SPOT));
            Assert.True(G2PLAYER.is_command_play_forward(CMD.PLAY_NORMAL));
            Assert.False(G2PLAYER.is_command_play_forward(CMD.BACK_NORMAL));
            Assert.True(G2PLAYER.is_command_play_backward(CMD.BACK_SLOW));
            // Fast backward counts as a key command, while normal forward play does not.
            Assert.True(G2PLAYER.is_command_play_key(CMD.BACK_FAST));
            Assert.False(G2PLAYER.is_command_play_key(CMD.PLAY_NORMAL));
            Assert.True(G2PLAYER.is_command_move(CMD.RELOAD_RECENT));
            // COMMAND_MOVE is left out of the move group.
            Assert.False(G2PLAYER.is_command_move(CMD.COMMAND_MOVE));
            Assert.True(G2PLAYER.is_command_search(CMD.MOTION_SEARCH));
            Assert.False(G2PLAYER.is_command_search(CMD.ROLLBACK));
        }

        [Fact]
        public void Record_time_infos_sort_by_spot_in_either_direction()
        {
            var infos = new List<G2RECORD_TIME_INFO>();
            foreach (int second in new[] { 30, 10, 20 })
                infos.Add(new G2RECORD_TIME_INFO { _spot = new G2SPOT { _time = (G2TIME)new DateTime(2026, 12, 14, 10, 0, second) } });

            infos.Sort(new G2RECORD_TIME_INFO.comparer_spot());
            Assert.Equal(new ushort[] { 10, 20, 30 }, infos.ConvertAll(i => i._spot._time._second));

            // Passing false reverses the order to descending.
            infos.Sort(new G2RECORD_TIME_INFO.comparer_spot(false));
            Assert.Equal(new ushort[] { 30, 20, 10 }, infos.ConvertAll(i => i._spot._time._second));
        }
    }
}
