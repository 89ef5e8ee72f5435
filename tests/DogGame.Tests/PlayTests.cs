/*
 * Plays a hosted game frame by frame through the keyboard. Host starts the host and waits for the
 * player, its dog and its ball. Each test then reshapes the tiles around them with Fill, presses
 * keys and steps game time. It reads the outcome from transforms, Animator parameters, DogAI's
 * state and the captured log.
 */
using System.Text.RegularExpressions;
using Mirror;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;

public class PlayTests : SceneTest
{
    PlayerMove player;
    DogAI dog;
    GameObject ball;

    // A -host game up to the moment its dog is spawned.
    void Host()
    {
        Engine.LoadScene();
        NetworkManager.singleton.StartHost();
        // The assertions expect the player to exist after two frames; the dog is waited for
        // separately below.
        Engine.Step(2);
        player = GameObject.FindGameObjectsWithTag("Player")[0].GetComponent<PlayerMove>();
        // The dog appears later, so frames are stepped until it does, for at most 2 seconds of
        // game time (100 frames).
        StepUntil(() => player.GetMyDog() != null, 2);
        dog = player.GetMyDog();
        dog.playChance = 0; // before its Start: the dog plays only where a test asks it to
        ball = player.GetMyBall();
    }

    void Throw()
    {
        Engine.Press(KeyCode.Space);
        Engine.Step();
    }

    /// <summary>
    /// Regex.Escape makes dots and parentheses in the line literal. The count covers every
    /// occurrence logged since the test began.
    /// </summary>
    int Count(string line) => Regex.Matches(log.ToString(), Regex.Escape(line)).Count;

    /// <summary>
    /// This gives the tile in the cell containing the object's position, or null where no tile is
    /// laid.
    /// </summary>
    TileBase TileUnder(GameObject obj) => Map.GetTile(Map.WorldToCell(obj.transform.position));

    [Fact]
    public void Walking_moves_the_player_over_grass_and_stops_it_before_water()
    {
        Host();
        // A 7 by 7 patch of grass around the player keeps generated water from blocking the walk.
        Fill(player.transform.position, 3, Grass);
        var cell = Map.WorldToCell(player.transform.position);
        float x = player.transform.position.x;

        // D is held for 0.3 s, which is 15 frames at 0.02 s. After 5 frames the walk animation
        // speed is 1, and once the key is released it is back to 0.
        Engine.Press(KeyCode.D, 0.3f);
        Engine.Step(5);
        Assert.Equal(1, player.GetComponent<Animator>().GetFloat("Speed"));
        Engine.Step(15);
        // The 0.07 tolerance is a little over one frame of walking: 3 × 0.02 = 0.06.
        Assert.Equal(x + 0.9f, player.transform.position.x, 0.07f); // moveSpeed 3 for 0.3 s
        Assert.Equal(0, player.GetComponent<Animator>().GetFloat("Speed"));

        // Water two cells to the right. One second of walking would carry the player 3 units, but
        // it must end in the next cell, within 0.1 of the water's edge at cell.x + 2.
        Map.SetTile(cell + new Vector3Int(2, 0, 0), Water);
        Engine.Press(KeyCode.RightArrow, 1);
        Seconds(1);
        Assert.Equal(cell.x + 1, Map.WorldToCell(player.transform.position).x);
        Assert.InRange(player.transform.position.x, cell.x + 1.9f, cell.x + 2);
    }

    [Fact]
    public void A_thrown_ball_is_fetched_and_dropped_on_grass_and_the_next_throw_is_fetched_too()
    {
        Host();
        Throw();
        // The second press finds the ball already thrown, so the success line is still counted
        // only once.
        Throw();
        Assert.Equal(1, Count("PlayerMove: Ball thrown successfully"));
        Assert.Null(ball.transform.parent);
        Assert.True(player.GetHasThrown());
        var body = ball.GetComponent<Rigidbody2D>();
        float speed = body.linearVelocity.magnitude;
        Seconds(0.2f);
        // After 0.2 s (10 frames) the ball has lost at least a fifth of its launch speed but is
        // still moving faster than 0.1.
        Assert.InRange(body.linearVelocity.magnitude, 0.1f, speed * 0.8f);
        Assert.Equal(DogAI.DogState.Fetching, dog.currentState);

        StepUntil(() => log.ToString().Contains("DogAI: Dog dropping ball"), 30);
        Assert.Equal(Grass, TileUnder(ball));
        Assert.False(player.GetHasThrown());
        Assert.Equal(DogAI.DogState.Wait, dog.currentState);

        // E takes the ball back from where the dog left it, so the next Space throws again and the
        // count reaches 2.
        Engine.Press(KeyCode.E);
        Engine.Step();
        Throw();
        Assert.Equal(2, Count("PlayerMove: Ball thrown successfully"));
        Engine.Step();
        Assert.Equal(DogAI.DogState.Fetching, dog.currentState);
    }

    [Fact]
    public void E_picks_the_ball_up_once_it_has_landed_but_not_while_it_is_in_the_air()
    {
        Host();
        // With the dog disabled, the ball stays where it lands.
        dog.enabled = false;
        Throw();
        Engine.Press(KeyCode.E);
        Engine.Step();
        Assert.Contains("CanBeCaught: False", log.ToString());
        Assert.Null(ball.transform.parent);

        // 0.6 s is 30 frames, enough for the thrown ball to land.
        Seconds(0.6f);
        Engine.Press(KeyCode.E);
        Engine.Step();
        Assert.Contains("PlayerMove: Ball picked up successfully", log.ToString());
        Assert.Equal(player.transform, ball.transform.parent);
    }

    [Fact]
    public void Walking_up_to_a_ball_lying_free_picks_it_up()
    {
        Host();
        dog.enabled = false;
        Throw();
        Seconds(0.6f);
        ball.GetComponent<Rigidbody2D>().linearVelocity = Vector2.zero;
        // The ball lies 0.8 to the right. A 0.2 s walk at speed 3 covers 0.6, which brings the
        // player within reach of it.
        ball.transform.position = player.transform.position + new Vector3(0.8f, 0, 0);
        Fill(player.transform.position, 2, Grass);

        Engine.Press(KeyCode.D, 0.2f);
        Seconds(0.2f);
        Assert.Equal(player.transform, ball.transform.parent);
    }

    [Fact]
    public void The_dog_follows_its_owner_and_faces_the_way_it_goes()
    {
        Host();
        var start = dog.transform.position;
        // With the owner 6 units to the right, the dog covers 1.5 units in 0.5 s, about 3 units a
        // second. flipX is true while it moves right.
        player.transform.position = start + new Vector3(6, 0, 0);
        Seconds(0.5f);
        Assert.Equal(start.x + 1.5f, dog.transform.position.x, 0.1f);
        Assert.True(dog.GetComponent<SpriteRenderer>().flipX);

        player.transform.position = start - new Vector3(6, 0, 0);
        Engine.Step(2);
        Assert.False(dog.GetComponent<SpriteRenderer>().flipX);
    }

    [Fact]
    public void With_playChance_1_the_dog_plays_for_playDuration_then_waits()
    {
        Host();
        dog.playChance = 1;
        dog.playDuration = 0.5f;
        // With playChance 1, the dog must start playing within 1.1 s.
        StepUntil(() => dog.currentState == DogAI.DogState.Playing, 1.1f);
        var start = dog.transform.position;
        Seconds(0.3f);
        Assert.NotEqual(start, dog.transform.position);
        // Play started at most 0.3 s earlier, and it must give way to Wait within 0.3 s more, a
        // span that covers playDuration 0.5.
        StepUntil(() => dog.currentState == DogAI.DogState.Wait, 0.3f);
    }

    [Fact]
    public void The_dog_swims_in_water()
    {
        Host();
        var swimming = dog.GetComponent<Animator>();
        // The dog's 7 by 7 surroundings become water and then grass again, and IsSwimming must
        // follow each change within one frame.
        Fill(dog.transform.position, 3, Water);
        Engine.Step();
        Assert.True(swimming.GetBool("IsSwimming"));
        Fill(dog.transform.position, 3, Grass);
        Engine.Step();
        Assert.False(swimming.GetBool("IsSwimming"));
    }

    [Fact]
    public void A_drop_spot_turned_to_water_sends_the_dog_on_to_grass()
    {
        Host();
        Throw();
        player.enabled = false; // the owner stands still and takes no ball from the dog
        StepUntil(() => dog.currentState == DogAI.DogState.FindingDropSpot, 30);
        // The drop spot is spoiled only once the dog has started looking for one.
        Map.SetTile(Map.WorldToCell(player.transform.position), Water); // the grass tile nearest the owner

        StepUntil(() => log.ToString().Contains("DogAI: Dog dropping ball"), 10);
        // The emergency line is logged, yet the ball still ends up on a grass tile.
        Assert.Contains("DogAI: EMERGENCY - Attempted to drop ball in water!", log.ToString());
        Assert.Equal(Grass, TileUnder(ball));
    }

    [Fact]
    public void With_no_grass_in_reach_the_dog_drops_the_ball_where_it_stands()
    {
        Host();
        Throw();
        player.enabled = false;
        StepUntil(() => dog.currentState == DogAI.DogState.Returning, 30);
        Fill(player.transform.position, 20, Water); // no grass within 15 tiles of the dog when it reaches its owner

        StepUntil(() => log.ToString().Contains("DogAI: Dog dropping ball"), 10);
        Assert.Equal(DogAI.DogState.Wait, dog.currentState);
        Assert.False(player.GetHasThrown());
    }

    [Fact]
    public void Escape_ends_the_game_and_the_host_removes_the_player_and_its_ball()
    {
        Host();
        Engine.Press(KeyCode.Escape);
        Engine.Step();

        Assert.True(Engine.quit);
        // Uses == rather than Assert.Null so that a destroyed object counts as null, as with
        // Unity's Object comparison.
        Assert.True(ball == null);
        Assert.True(player == null);
        Assert.False(NetworkServer.active);
    }

    [Fact]
    public void The_debug_keys_print_the_player_and_dog_state()
    {
        Host();
        // All six debug keys are pressed for the same frame, so each of their lines must appear
        // after a single step.
        foreach (var key in new[] { KeyCode.P, KeyCode.B, KeyCode.N, KeyCode.H, KeyCode.D, KeyCode.T })
            Engine.Press(key);
        Engine.Step();

        // Distance 0.00 is expected because the ball is still in the player's hand.
        foreach (var line in new[] { "Pickup Debug - HasBall: True", "Ball Debug - Distance: 0.00", "PlayerMove Debug - isLocalPlayer: True",
            "HasBall Debug - myBall null: False, parent is player: True", "DogAI Server Debug - isMoving:", "=== TILE DETECTION TEST ===" })
            Assert.Contains(line, log.ToString());
    }
}
