using System;
using System.Collections.Generic;

// Unity's part: in a game, Unity creates the UniState component. The store is static and is there before it.
new UniState();

// A game script's part.
UniState.AddState("PlayerName", "Ada");
UniState.AddState("+Level", "3");
UniState.AddState("-Version", "1.0");
UniState.AddState("Secret", "hidden treasure", "cipher key");

Console.WriteLine($"PlayerName = {UniState.GetStateAsString("playername")}");
Console.WriteLine($"+Level = {UniState.GetStateAsInt("+level")}");
Console.WriteLine($"Secret = {UniState.GetState("secret", "cipher key")}");

string path = UniState.GetDevicePath("unistate-example.xml");
UniState.SerializeState(path, "save key");
UniState.Flush();
UniState.DeserializeState(path, "save key");

Console.WriteLine($"Loaded {UniState.GetStateCount()} states from {path}:");
foreach (KeyValuePair<string, object> state in UniState.DumpStates())
    Console.WriteLine($"  {state.Key} = {state.Value}");
Console.WriteLine($"Secret = {UniState.GetState("secret", "cipher key")}");
